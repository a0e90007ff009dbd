using System.Reflection;
using System.Security.AccessControl;

namespace jalviRa
{
    public static class Resources
    {
        public static void Test()
        {
            foreach (var property in typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                property.GetValue(null);
            }
        }

        private static byte[] Load(string shortName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(typeof(Resources).Namespace + ".Resources." + shortName);
            if (stream == null)
            {
                Console.WriteLine(String.Join("\r\n", assembly.GetManifestResourceNames()));
                throw new ArgumentException("Couldn't find resource named " + shortName, "shortName");
            }
            var buffer = new byte[stream.Length];
            stream.ReadExactly(buffer, 0, buffer.Length);
            return buffer;
        }

        public static byte[] I2Rf => Load("I2Rf.bin");
        public static byte[] I2RfBootloader => Load("I2RfBootloader.bin");
        public static byte[] MasterCueV7Display => Load("MC7.tft");
        public static byte[] MasterCueV7DisplayV2 => Load("MC7_F.tft");
        public static byte[] MasterCueV7 => Load("MasterCueV7.bin");
        public static byte[] MasterCueV7Bootloader => Load("MasterCueBootloader.bin");
        public static byte[] MicroCue3A => Load("MicroCue3A.bin");
        public static byte[] MicroCueBootloader => Load("MicroCueBootloader.bin");
        public static byte[] SwitchLamp => Load("SwitchLamp.bin");
        public static byte[] SwitchLampBootloader => Load("SwitchLampBootloader.bin");
        public static byte[] MSV7UsbMicro_production => Load("MSV7UsbMicro.production.hex");
        public static byte[] MC3UsbMicro_production => Load("UsbMicro.production.hex");
    }
}
