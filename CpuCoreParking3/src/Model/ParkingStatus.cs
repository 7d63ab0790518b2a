namespace CpuCoreParking3.Model
{
    // Set as Parked/Active from Windows' "Parking Status" counter (1 = parked), read as Disabled/Enabled.
    public enum ParkingStatus
    {
        Active = 0,
        Parked = 1,
        Enabled = Active,
        Disabled = Parked
    }
}
