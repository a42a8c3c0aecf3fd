using System;
using System.Windows;
using System.Windows.Forms;

using NorlaTo;


namespace ConfigUtility {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        private const string STATUS_STR_HD = "Paylink Status: ";
        System.Windows.Forms.Timer usbProtocolTimer;
        USBProtocolAccess usb;
        private bool initialReadDone;
        
        /// <summary>
        /// Main Window constructor
        /// </summary>
        public MainWindow() {
            // Each init step has its own catch, so a failing timer setup still leaves the window
            // open, and a failing component setup still starts the timer.
            initialReadDone = false;
            try {
                InitializeComponent();
            }
            catch (Exception e){
                System.Windows.MessageBox.Show("Exception While Initialising MainWindow Components::" + e.Message);
            }

            try {
                InitTimer();
            }
            catch (Exception e) {
                System.Windows.MessageBox.Show("Exception while initialising Timer::" + e.Message);
            }
        }

        /// <summary>
        /// Initializes timer used to poll USB at regular interval when the MainWindow is open
        /// </summary>
        private void InitTimer() {
           usbProtocolTimer = new System.Windows.Forms.Timer();
           // This is a Windows Forms timer, so Tick runs on the UI thread and the handler can set
           // WPF controls directly without a dispatcher.
           usbProtocolTimer.Tick += new EventHandler(USBProtocolTimer_Elapsed);
           // The device is polled once a second (1000 ms).
           usbProtocolTimer.Interval = 1000;
           usbProtocolTimer.Start();
        }

        /// <summary>
        /// Update the Status of Paylink
        /// </summary>
        /// <param name="text">The status to update</param>
        private void UpdateLabelStatus(string text) {
            lblPaylinkStatus.Content = STATUS_STR_HD + text;
        }

        /// <summary>
        /// Timer event for updating the status of Paylink at regular interval
        /// </summary>
        /// <param name="sender">The timer object reference</param>
        /// <param name="e">Event Arguments</param>
        private void USBProtocolTimer_Elapsed(object sender,EventArgs e) {
        
            // Initialize the USB protocol object
            if (usb == null) {
                try {
                    // The USB object is created on the first tick rather than in the constructor.
                    // If creation throws, usb stays null, the timer pauses while the message is
                    // shown, the tick returns, and the next tick tries again.
                    usb = new USBProtocolAccess();
                }
                catch (Exception err) {
                    usbProtocolTimer.Stop();
                    System.Windows.MessageBox.Show("Exception while initialising USB Protocol::" + err.Message);
                    usbProtocolTimer.Start();
                    return;
                }
            }

            // Try to Open the USB port
            if (!usb.IsOpen()) {
                // Open returning -1 means the device is absent. The fields are cleared and the
                // buttons disabled so stale values can't be written to a different or reconnected
                // device.
                if (usb.Open() == -1) {
                    btnRead.IsEnabled = false;
                    btnWrite.IsEnabled = false;
                    txtBxPin1.Text = "";
                    txtBxPin2.Text = "";
                    txtBxPin3.Text = "";
                    txtBxPin4.Text = "";
                    txtBxPin5.Text = "";
                    txtBxPin6.Text = "";
                    txtBxPin7.Text = "";
                    txtBxPin8.Text = "";
                    txtBxDiscountPin1.Text = "";
                    txtBxDiscountPin2.Text = "";

                    // Resetting this makes the next successful connection request the tables
                    // again.
                    initialReadDone = false;

                    UpdateLabelStatus("Disconnected");
                }
            }
            else {     
                // The read request repeats on every tick until UpdateFormValues sets
                // initialReadDone, so a lost reply is retried a second later.
                if (!initialReadDone) {
                    // Read the tables from Paylink
                    usb.ReadTables();
                }

                // Update the status
                UpdateLabelStatus("Connected");

                // Poll runs after any read request in the same tick, and only while the port is
                // open.
                usb.Poll();
            }          

            // Handle Write/Read errors
            if (usb.HasError()) {
                // Returning here skips change handling, so any pending table update is not applied
                // to the form on this tick.
                UpdateLabelStatus("Error::");
                return;
            }            

            // Check if anything changed
            if (usb.HasChanged()) {
               // A change is either a table update from the device or the confirmation of a write.
               // Only the write confirmation calls ClearChanges here.
               if(usb.IsChangeCostTableUpdate()){
                  UpdateFormValues(usb.GetChanges());
               }
               else if (usb.IsChangeCostTableWrite()) {
                   txtLog.Text += "Values Successfully Written\n";
                   usb.ClearChanges();
               }
            }
            
        }

        /// <summary>
        /// Update the form with the Cost and Dsicount values recieved from Paylink
        /// </summary>
        /// <param name="costDiscountTable">cost and discounts</param>
        private void UpdateFormValues(int[] costDiscountTable) {
            // The array must hold at least 10 entries. Indexes 0-7 are the eight pin costs and 8-9
            // are the two discounts; a shorter array throws IndexOutOfRangeException.
            txtBxPin1.Text = "" + costDiscountTable[0];
            txtBxPin2.Text = "" + costDiscountTable[1];
            txtBxPin3.Text = "" + costDiscountTable[2];
            txtBxPin4.Text = "" + costDiscountTable[3];
            txtBxPin5.Text = "" + costDiscountTable[4];
            txtBxPin6.Text = "" + costDiscountTable[5];
            txtBxPin7.Text = "" + costDiscountTable[6];
            txtBxPin8.Text = "" + costDiscountTable[7];

            txtBxDiscountPin1.Text = "" + costDiscountTable[8];
            txtBxDiscountPin2.Text = "" + costDiscountTable[9];
           
            // Do this only once when power is on
            if (!initialReadDone) {
                initialReadDone = true;
                btnWrite.IsEnabled = true;
                btnRead.IsEnabled = true;
            }
            txtLog.Text += "Values Updated\n";
        
        
        }

        /// <summary>
        /// Read the cost values entered in the form
        /// </summary>
        /// <returns>An array of costs entered in the form</returns>
        private int[] GetCostValuesFromForm() {
            // If any box fails to parse, ret is returned as all zeros, because new int arrays
            // start at zero.
            int[] ret = new int[8];
            int pin1cost = -1;
            int pin2cost = -1;
            int pin3cost = -1;
            int pin4cost = -1;
            int pin5cost = -1;
            int pin6cost = -1;
            int pin7cost = -1;
            int pin8cost = -1;

            bool isValid = false;
            // && stops at the first box that fails to parse, so the later boxes are not parsed.
            if (int.TryParse(txtBxPin1.Text, out pin1cost) &&
               int.TryParse(txtBxPin2.Text, out pin2cost) &&
               int.TryParse(txtBxPin3.Text, out pin3cost) &&
               int.TryParse(txtBxPin4.Text, out pin4cost) &&
               int.TryParse(txtBxPin5.Text, out pin5cost) &&
               int.TryParse(txtBxPin6.Text, out pin6cost) &&
               int.TryParse(txtBxPin7.Text, out pin7cost) &&
               int.TryParse(txtBxPin8.Text, out pin8cost)
               )
            isValid = true;

            if (isValid) {
                ret[0] = pin1cost;
                ret[1] = pin2cost;
                ret[2] = pin3cost;
                ret[3] = pin4cost;
                ret[4] = pin5cost;
                ret[5] = pin6cost;
                ret[6] = pin7cost;
                ret[7] = pin8cost;
            }
            else {
                System.Console.WriteLine("MainWindow::Error::Invalid Input");
            }
            return ret;
        }

        /// <summary>
        /// Read the discount values entered in the form
        /// </summary>
        /// <returns>An array of discounts entered in the form</returns>
        private int[] GetDiscountValuesFromForm() {
            // As with costs, ret stays {0, 0} when either discount box fails to parse.
            int[] ret = new int[2];
            int pin1discount = -1;
            int pin2discount = -1;
        

            bool isValid = false;
            if (int.TryParse(txtBxDiscountPin1.Text, out pin1discount) &&
               int.TryParse(txtBxDiscountPin2.Text, out pin2discount))
                isValid = true;

            if (isValid) {
                ret[0] = pin1discount;
                ret[1] = pin2discount;
            }
            else {
                txtLog.Text += "Invalid Values in Discount Fields";
            }

            return ret;
        }

        /// <summary>
        /// Check if the values entered by the user are valid or not
        /// </summary>
        /// <returns>true if valid, false otherwise</returns>
        private bool IsValidInput() {
            // Only whether each of the eight cost boxes and the two discount boxes parses
            // matters; the parsed value is discarded.
            int value=-1;
            return int.TryParse(txtBxPin1.Text,out value) &&
                        int.TryParse(txtBxPin2.Text, out value) &&
                        int.TryParse(txtBxPin3.Text, out value) &&
                        int.TryParse(txtBxPin4.Text, out value) &&
                        int.TryParse(txtBxPin5.Text, out value) &&
                        int.TryParse(txtBxPin6.Text, out value) &&
                        int.TryParse(txtBxPin7.Text, out value) &&
                        int.TryParse(txtBxPin8.Text, out value) &&
                        int.TryParse(txtBxDiscountPin1.Text, out value) &&
                        int.TryParse(txtBxDiscountPin2.Text, out value) ;
        }

        private void btnWrite_Click(object sender, RoutedEventArgs e) {
            if (IsValidInput()) {

                System.Console.WriteLine("Attempting to write to the usb device");
                // usb is non-null here, because the buttons are enabled only after a tick has
                // created it and completed a read.
                usb.WriteTables(GetCostValuesFromForm(), GetDiscountValuesFromForm());

            }
            else {
                txtLog.Text += "Invalid Input. Must be a valid number.\n";
            }
        }


        private void button_Copy_Click(object sender, RoutedEventArgs e) {
            System.Console.WriteLine("Read Clicked");

            // The request is skipped when the port is closed. The reply arrives later through the
            // timer's HasChanged handling, not here.
            if (usb.IsOpen()) {
              usb.ReadTables();
            }

        }

        private void MenuItem_Click(object sender, RoutedEventArgs e) {
            System.Windows.MessageBox.Show("Vendor Digital Configuration\nVersion: 1.0.0\n\nCreated By:\n\tSample Devices Ltd\n\thttp://www.vendor.example/\n\t+00 (0) 000 000 0000", "About", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e) {
            // Shutdown ends the whole application, not just this window.
            System.Windows.Application.Current.Shutdown();
        }
        
    }
}
