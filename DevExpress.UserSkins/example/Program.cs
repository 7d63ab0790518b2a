using System;
using DevExpress.UserSkins;

namespace SkinsExample
{
    // Does the host's part: reads SkinInfo1, SkinInfo2, ... until none is left.
    public static class Program
    {
        public static void Main()
        {
            var skins = new QcSkins();
            for (int i = 1; ; i++)
            {
                // Stops at the first missing number, so properties after a gap are never read;
                // each must return at least two strings.
                var property = typeof(QcSkins).GetProperty("SkinInfo" + i);
                if (property == null)
                {
                    break;
                }
                var info = (string[])property.GetValue(skins);
                Console.WriteLine("{0}\t{1}", info[0], info[1]);
            }
        }
    }
}
