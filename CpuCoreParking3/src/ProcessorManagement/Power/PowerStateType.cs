namespace Processor.Management.Power
{
    public enum PowerStateType
    {
        AC,
        DC
    }
}
