// A stand-in for the payment device, which is not here. It answers the device's protocol on
// standard input and output; socat joins it to a pseudo-terminal that plays the device's serial port:
// socat pty,raw,echo=0,link=PATH EXEC:"dotnet DeviceStandIn.dll"
using System;

namespace DeviceStandIn {
    /// <summary>
    /// Keeps the 8 pin costs and 2 pin discounts in memory, all 0 at the start
    /// </summary>
    public static class Program {
        /// <summary>
        /// Answer "R" with "T" and the ten values, "W" and ten values with "K" when stored or "E"
        /// when refused, and anything else with "E"
        /// </summary>
        public static void Main() {
            int[] table = new int[10];
            string line;
            while ((line = Console.ReadLine()) != null) {
                string[] parts = line.Trim().Split(' ');
                if (parts.Length == 1 && parts[0] == "R") {
                    Console.Write("T " + string.Join(" ", table) + "\n");
                    continue;
                }
                int[] values = new int[10];
                bool valid = parts.Length == 11 && parts[0] == "W";
                for (int i = 0; valid && i < values.Length; i++) {
                    valid = int.TryParse(parts[i + 1], out values[i]) && values[i] >= 0;
                }
                if (valid) {
                    table = values;
                }
                Console.Write(valid ? "K\n" : "E\n");
            }
        }
    }
}
