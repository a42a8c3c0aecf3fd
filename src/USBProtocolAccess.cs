using System;
using System.IO.Ports;

using ConfigUtility.Properties;

namespace NorlaTo {
    /// <summary>
    /// Link to the payment device, which shows up as a USB virtual serial port. The device answers
    /// ASCII lines ending in "\n": "R" gives "T" and the 8 costs then the 2 discounts; "W" with the
    /// same ten values gives "K" when stored and "E" when refused.
    /// </summary>
    public class USBProtocolAccess {
        private enum Change { None, CostTableUpdate, CostTableWrite }

        private readonly SerialPort port;
        private string received = "";
        private bool error;
        private Change change;
        private int[] costDiscountTable = new int[10];

        /// <summary>
        /// USBProtocolAccess constructor, for the port named by the PortName setting
        /// </summary>
        public USBProtocolAccess() {
            port = new SerialPort(Settings.Default.PortName);
        }

        /// <summary>
        /// Open the port, starting with no error, no change and nothing half-received
        /// </summary>
        /// <returns>0 when open, -1 when the device is absent</returns>
        public int Open() {
            received = "";
            error = false;
            ClearChanges();
            try {
                port.Open();
                return 0;
            }
            catch (Exception) {
                return -1;
            }
        }

        /// <summary>
        /// Check if the port is open
        /// </summary>
        /// <returns>true if open, false otherwise</returns>
        public bool IsOpen() {
            return port.IsOpen;
        }

        /// <summary>
        /// Request the cost and discount tables from the device
        /// </summary>
        public void ReadTables() {
            Send("R");
        }

        /// <summary>
        /// Send the cost and discount tables to the device
        /// </summary>
        /// <param name="costs">the 8 pin costs</param>
        /// <param name="discounts">the 2 pin discounts</param>
        public void WriteTables(int[] costs, int[] discounts) {
            Send("W " + string.Join(" ", costs) + " " + string.Join(" ", discounts));
        }

        /// <summary>
        /// Take what the device has sent, without waiting, and handle each complete line
        /// </summary>
        public void Poll() {
            try {
                received += port.ReadExisting();
            }
            catch (Exception) {
                Lost();
                return;
            }
            int end;
            while ((end = received.IndexOf('\n')) >= 0) {
                HandleLine(received.Substring(0, end).Trim());
                received = received.Substring(end + 1);
            }
        }

        /// <summary>
        /// Check if the last request was refused or the device was lost
        /// </summary>
        /// <returns>true on error, false otherwise</returns>
        public bool HasError() {
            return error;
        }

        /// <summary>
        /// Check if a table update or a write confirmation has arrived
        /// </summary>
        /// <returns>true if changed, false otherwise</returns>
        public bool HasChanged() {
            return change != Change.None;
        }

        /// <summary>
        /// Check if the change is a table update from the device
        /// </summary>
        /// <returns>true if a table update, false otherwise</returns>
        public bool IsChangeCostTableUpdate() {
            return change == Change.CostTableUpdate;
        }

        /// <summary>
        /// Check if the change is the confirmation of a write
        /// </summary>
        /// <returns>true if a write confirmation, false otherwise</returns>
        public bool IsChangeCostTableWrite() {
            return change == Change.CostTableWrite;
        }

        /// <summary>
        /// Take the tables of the last update, clearing the change
        /// </summary>
        /// <returns>the 8 pin costs, then the 2 pin discounts</returns>
        public int[] GetChanges() {
            ClearChanges();
            return costDiscountTable;
        }

        /// <summary>
        /// Clear the change
        /// </summary>
        public void ClearChanges() {
            change = Change.None;
        }

        /// <summary>
        /// Send a request line, clearing the error
        /// </summary>
        /// <param name="request">the request without its line end</param>
        private void Send(string request) {
            error = false;
            try {
                port.Write(request + "\n");
            }
            catch (Exception) {
                Lost();
            }
        }

        /// <summary>
        /// Handle one line from the device
        /// </summary>
        /// <param name="line">the line without its line end</param>
        private void HandleLine(string line) {
            string[] parts = line.Split(' ');
            int[] values = new int[10];
            bool valid = parts.Length == 11 && parts[0] == "T";
            for (int i = 0; valid && i < values.Length; i++) {
                valid = int.TryParse(parts[i + 1], out values[i]);
            }

            if (valid) {
                costDiscountTable = values;
                change = Change.CostTableUpdate;
            }
            else if (line == "K") {
                change = Change.CostTableWrite;
            }
            else {
                error = true;
            }
        }

        /// <summary>
        /// Mark the error and close the port after the device failed to send or receive
        /// </summary>
        private void Lost() {
            error = true;
            try {
                port.Close();
            }
            catch (Exception) {
            }
        }
    }
}
