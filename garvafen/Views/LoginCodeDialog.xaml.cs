/*
 * Collects a four-digit login code, one digit per TextBox, and passes the result to a callback
 * supplied by the caller. Key, text-input, text-changed, mouse and paste handlers work together to
 * keep each box at zero or one ASCII digit and to move focus between neighbouring boxes.
 * handleTextChange enables OK only when all four boxes are filled. OK turns the digits into bytes
 * and then into a string through GetByteArray and ToHexString, while Cancel sends "@" instead. A
 * DispatcherTimer started in the constructor closes the window after the given number of
 * milliseconds, and on Loaded the dialog centres itself on its owner and publishes the status text
 * through the MVVM Light messenger.
 */
using garvafen.Model;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace garvafen.Views
{

    public partial class LoginCodeDialog : Window
    {
        /// <summary>
        /// Only the OK and Cancel handlers invoke this, once each, with the resulting code. Closing
        /// through the timer or the window frame does not call it.
        /// </summary>
        private Action<string> _callback;
        private readonly string _devicename;

        /// <summary>
        /// Each call creates its own timer, held only by the Tick subscription, and TimerTick stops
        /// it before closing. For example, a timeout of 30000 closes the dialog after 30 seconds
        /// whether or not a code was entered.
        /// </summary>
        void StartCloseTimer(uint timeout)
        {
            var closeTimer = new DispatcherTimer();
            closeTimer.Interval = TimeSpan.FromMilliseconds(timeout);
            closeTimer.Tick += new EventHandler(TimerTick);
            closeTimer.Start();
        }
        void TimerTick(object sender, EventArgs e)
        {
            // Stop Timer
            var timerDispatcher = (DispatcherTimer)sender;
            timerDispatcher.Stop();
            // Removing a new delegate instance still unsubscribes, because delegate equality
            // compares the target and the method.
            timerDispatcher.Tick -= new EventHandler(TimerTick);
            Close();
        }

        /// <summary>
        /// Starts as "@", the same value Cancel sends, so reading LoginCode before OK is pressed
        /// yields that value.
        /// </summary>
        private string _logincode = "@";

        private string _status = "";

        /// <summary>
        /// owner must be non-null because Loaded reads its position and size. strErr is not shown
        /// in a control here; it is published on Loaded. The close timer starts during
        /// construction, so the timeout counts from creation rather than from display.
        /// </summary>
        public LoginCodeDialog(Action<string> callback, string strErr, Window owner, string devicename, uint timeout)
        {
            _status = strErr;
            _devicename = devicename;
            Owner = owner;        
            InitializeComponent();

            _callback = callback;

            this.Loaded += LoginCodeDialog_Loaded;

            StartCloseTimer(timeout);
        }

        private void LoginCodeDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // ActualWidth and ActualHeight are only meaningful after layout, which is why centring
            // happens in Loaded. For example, an owner at Left 100 and 800 wide with a dialog 300
            // wide gives Left 100 + (800 - 300) / 2 = 350.
            Left = Owner.Left + (Owner.Width - this.ActualWidth) / 2;
            Top = Owner.Top + (Owner.Height - this.ActualHeight) / 2;

            DeviceName.Text = _devicename; 

            // Publishes the status text given to the constructor under the message name
            // LoginCodeStatusUpdate, for any receiver registered with the messenger.
            SendNotificationMessage(_status, "LoginCodeStatusUpdate", NotificationMessage.eMsgType.eString);
        }


        /// <summary>
        /// These four properties expose the XAML-defined boxes to outside code. The handlers below
        /// use the fields directly.
        /// </summary>
        public TextBox FirstBox
        {
            get { return firstBox; }
        }

        public TextBox SecondBox
        {
            get { return secondBox; }
        }

        public TextBox ThirdBox
        {
            get { return thirdBox; }
        }

        public TextBox FourthBox
        {
            get { return fourthBox; }
        }

        /// <summary>
        /// Returns each box's digit as a byte, or all zeros if any box is empty, so an incomplete
        /// entry yields {0,0,0,0} and FourCodes "0000". Convert.ToByte parses decimal text, and the
        /// one-digit rule kept by the handlers holds each value in 0–9.
        /// </summary>
        public byte[] GetByteArray()
        {
            byte[] bytes = {0, 0, 0, 0 };

            if (string.IsNullOrEmpty(firstBox.Text) ||
                string.IsNullOrEmpty(SecondBox.Text) ||
                string.IsNullOrEmpty(thirdBox.Text) ||
                string.IsNullOrEmpty(fourthBox.Text))
                return bytes;

            bytes[0] = Convert.ToByte(firstBox.Text);
            bytes[1] = Convert.ToByte(secondBox.Text);
            bytes[2] = Convert.ToByte(thirdBox.Text);
            bytes[3] = Convert.ToByte(fourthBox.Text);

            return bytes;
        }

        private void jumpRight(TextBox rightNeighborBox, KeyEventArgs e)
        {
            rightNeighborBox.Focus();
            rightNeighborBox.CaretIndex = 0;
            e.Handled = true;
        }

        /// <summary>
        /// Called when the caret is already at the start of a box. It moves focus to the left box
        /// and clears that box's digit, so Backspace at the start of box three erases box two.
        /// Non-ASCII content is found by an ASCII round trip, which turns such characters into '?',
        /// and is cleared as well. Marking the key handled stops it from also acting in the box it
        /// came from.
        /// </summary>
        private void jumpLeft(TextBox leftNeighborBox, KeyEventArgs e)
        {
            string umlautFilterText = System.Text.Encoding.ASCII.GetString(
                System.Text.Encoding.ASCII.GetBytes(leftNeighborBox.Text));
            if (umlautFilterText != leftNeighborBox.Text)
            {
                leftNeighborBox.Clear();
                leftNeighborBox.Focus();
            }

            leftNeighborBox.Focus();
            if (leftNeighborBox.Text != "")
            {
                leftNeighborBox.Clear();
                leftNeighborBox.Focus();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Returns true when the key was consumed, so the caller skips the left-jump check. Tab and
        /// IME-processed keys are swallowed without moving focus. The numeric-keypad decimal key
        /// moves to the right box and selects its digit so the next keystroke overwrites it.
        /// </summary>
        private bool checkJumpRight(TextBox currentBox, TextBox rightNeighborBox, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                case Key.ImeProcessed:
                    e.Handled = true;
                    return true;
                case Key.Decimal:
                    jumpRight(rightNeighborBox, e);
                    rightNeighborBox.SelectAll();
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Left arrow and Backspace jump only when the caret is at the start or the box is empty.
        /// Backspace also requires no selection, so a selected digit is deleted in place first.
        /// Both keys return true even when no jump happens, and the key is then left to the
        /// TextBox.
        /// </summary>
        private bool checkJumpLeft(TextBox currentBox, TextBox leftNeighborBox, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Left:
                    if (currentBox.CaretIndex == 0 || currentBox.Text == "")
                    {
                        jumpLeft(leftNeighborBox, e);
                    }
                    return true;

                case Key.Back:
                    if ((currentBox.CaretIndex == 0 || currentBox.Text == "") && currentBox.SelectionLength == 0)
                    {
                        jumpLeft(leftNeighborBox, e);
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Filters typed text before it reaches the box, rejecting non-ASCII, empty and non-digit
        /// input. When the box already holds one digit and nothing is selected, the new character
        /// is dropped and focus moves to the next box with its content selected. For example,
        /// typing 6 into a box holding 5 leaves the 5 and only moves focus, so the 6 must be typed
        /// again. In the fourth box the character is simply dropped.
        /// </summary>
        private void handleTextInput(TextBox currentBox, TextBox rightNeighborBox, TextCompositionEventArgs e)
        {
            string umlautFilterText = System.Text.Encoding.ASCII.GetString(
                System.Text.Encoding.ASCII.GetBytes(e.Text));
            if (umlautFilterText != e.Text)
            {
                e.Handled = true;
            }
            else if (umlautFilterText == "")
            {
                e.Handled = true;
            }
            else if (!Char.IsDigit(Convert.ToChar(e.Text)))
            {
                e.Handled = true;
            }
            else if (currentBox.Text.Length == 1 && currentBox.SelectionLength == 0)
            {
                e.Handled = true;
                if (currentBox != fourthBox)
                {
                    rightNeighborBox.Focus();
                    rightNeighborBox.SelectAll();
                }
            }
        }

        /// <summary>
        /// Runs after every text change, including changes made by Clear and by pasting. A single
        /// character is checked with Convert.ToByte, and a non-digit throws and clears the box.
        /// That Clear raises TextChanged again and re-enters this method with empty text, and the
        /// re-entry updates the OK state that the early return skips.
        /// </summary>
        private void handleTextChange(TextBox currentBox, TextBox rightNeighborBox)
        {
            string umlautFilterText = System.Text.Encoding.ASCII.GetString(
                System.Text.Encoding.ASCII.GetBytes(currentBox.Text));
            if (umlautFilterText != currentBox.Text)
            {
                currentBox.Clear();
                currentBox.Focus();
            }
            else
            {
                if (currentBox.Text.Length == 1)
                {
                    try
                    {
                        ErrorStatus.Text = string.Empty; // clear error statu
                        Convert.ToByte(currentBox.Text);
                    }
                    catch (FormatException) { currentBox.Clear(); currentBox.Focus(); return; }
                    catch (OverflowException) { currentBox.Clear(); currentBox.Focus(); return; }

                    // A non-zero caret means the digit was typed with the caret left after it, so
                    // focus advances to the next box with its content selected. The fourth box has
                    // no right neighbour.
                    if (currentBox.CaretIndex != 0 && currentBox != fourthBox)
                    {
                        rightNeighborBox.CaretIndex = rightNeighborBox.Text.Length;
                        rightNeighborBox.SelectAll();
                        rightNeighborBox.Focus();
                    }
                }

                // OK is enabled only while all four boxes hold text, which keeps GetByteArray from
                // returning its all-zero fallback when OK is pressed.
                if (string.IsNullOrEmpty(firstBox.Text) ||
                    string.IsNullOrEmpty(SecondBox.Text) ||
                    string.IsNullOrEmpty(thirdBox.Text) ||
                    string.IsNullOrEmpty(fourthBox.Text))
                    btnDialogOk.IsEnabled = false;
                else btnDialogOk.IsEnabled = true;
            }
        }

        /// <summary>
        /// Clicking a filled box clears it so the digit can be retyped, since handleTextInput would
        /// reject a second character.
        /// </summary>
        private void TextBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBox senderTextBox = sender as TextBox;
            if (senderTextBox == null) return;

            if (senderTextBox.Text.Length == 1)
            {
                senderTextBox.Clear();
                senderTextBox.Focus();
                return;
            }

            senderTextBox.Focus();
        }

        /// <summary>
        /// The first box has no left neighbour, so only right jumps are checked here.
        /// </summary>
        private void firstCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            checkJumpRight(firstBox, secondBox, e);
        }

        private void secondCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (checkJumpRight(secondBox, thirdBox, e)) return;
            checkJumpLeft(secondBox, firstBox, e);
        }

        private void thirdCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (checkJumpRight(thirdBox, fourthBox, e)) return;
            checkJumpLeft(thirdBox, secondBox, e);
        }

        /// <summary>
        /// The fourth box has no right neighbour. Tab and Space are swallowed here, and the decimal
        /// key gets no special handling.
        /// </summary>
        private void fourthCode_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
            }
            checkJumpLeft(fourthBox, thirdBox, e);
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void firstCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            handleTextInput(firstBox, secondBox, e);
        }

        private void secondCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            handleTextInput(secondBox, thirdBox, e);
        }

        private void thirdCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            handleTextInput(thirdBox, fourthBox, e);
        }

        private void fourthCode_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The fourth box passes itself as its neighbour. handleTextInput and handleTextChange
            // compare against fourthBox, so they move no focus from it.
            handleTextInput(fourthBox, fourthBox, e);
        }

        private void txtFirstCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(firstBox, secondBox);
        }

        private void txtSecondCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(secondBox, thirdBox);
        }

        private void txtThirdCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(thirdBox, fourthBox);
        }

        private void txtFourthCodeChanged(object sender, TextChangedEventArgs e)
        {
            handleTextChange(fourthBox, fourthBox);
        }

        /// <summary>
        /// Null assignments are ignored, so LoginCode is never null.
        /// </summary>
        public string LoginCode
        {
          get
          {
            return _logincode;
            }
          set
          {
            if (value != null)
            {
              _logincode = value;
            }
          }
        }

        /// <summary>
        /// Setting DialogResult closes a window shown with ShowDialog. FourCodes is never empty or
        /// whitespace, because GetByteArray always returns four bytes, so the code is always
        /// replaced here. Since OK is enabled only for a full entry, digits 1, 2, 3 and 4 become
        /// "1234".
        /// </summary>
        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            if(!string.IsNullOrWhiteSpace(FourCodes)) LoginCode = FourCodes;
            _callback(LoginCode);
        }

        private void btnDialogCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel also sets DialogResult to true, so the callback sees "@" rather than digits.
            DialogResult = true;
            LoginCode = "@";
            _callback(LoginCode);
        }

        public string FourCodes
        {
            get
            {

                return ToHexString(GetByteArray());

            }
        }
        /// <summary>
        /// Appends each byte as uppercase hex with at least one digit and no separators. Bytes 0–9
        /// give the same digit, so {1,2,3,4} becomes "1234", while 10 would give "A" and 255 "FF".
        /// A null array yields an empty string.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    strB.Append(bytes[i].ToString("X1"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }

        /// <summary>
        /// Replaces the default paste: the command is always cancelled, and only non-empty
        /// all-digit text is used. The first digit goes into the box pasted into, and the following
        /// digits fill the boxes to its right, chosen by the sender's Uid "1" to "3". Digits beyond
        /// the last box are dropped, and any other Uid gets only the first digit. For example,
        /// pasting "4821" into Uid "1" fills 4, 8, 2 and 1 and focuses the fourth box.
        /// </summary>
        private void OnLoginCodePasting(object sender, DataObjectPastingEventArgs e)
        {
            e.CancelCommand();

            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                return;
            }
            String text = (String)e.DataObject.GetData(typeof(String));
            Regex regex = new Regex("[^0-9]");
            if (text.Length == 0 || regex.IsMatch(text))
            {
                return;
            }
            TextBox txbx = (TextBox)sender;
            txbx.Text = text.ElementAt(0).ToString();
            if (text.Length > 3)
            {
                switch(txbx.Uid)
                { 
                    case "1": 
                        secondBox.Text = text.ElementAt(1).ToString();
                        thirdBox.Text = text.ElementAt(2).ToString();
                        fourthBox.Text = text.ElementAt(3).ToString();
                        fourthBox.Focus();
                        break;                       
                    case "2":
                        thirdBox.Text = text.ElementAt(1).ToString();
                        fourthBox.Text = text.ElementAt(2).ToString();
                        fourthBox.Focus();
                        break;                       
                    case "3":
                        fourthBox.Text = text.ElementAt(1).ToString();
                        fourthBox.Focus();
                        break;
                    default:

                        break;
                }
            }
            else if (text.Length > 2)
            {
                // With exactly three digits, pasting into Uid "1" fills boxes one to three and
                // focuses the fourth. From box two all three digits fit, and from box three the
                // last digit is dropped.
                switch (txbx.Uid)
                {
                    case "1":
                        secondBox.Text = text.ElementAt(1).ToString();
                        thirdBox.Text = text.ElementAt(2).ToString();
                        fourthBox.Focus();
                        break;                                       
                    case "2":
                        thirdBox.Text = text.ElementAt(1).ToString();
                        fourthBox.Text = text.ElementAt(2).ToString();
                        fourthBox.Focus();
                        break;
                    case "3":
                        fourthBox.Text = text.ElementAt(1).ToString();
                        fourthBox.Focus();
                        break;

                    default:
                        
                        break;
                }
            }
            else if(text.Length > 1)
            {
                // Two digits fill the pasted box and the next one. Focus then moves to the box
                // after them, or stays on the fourth box.
                switch (txbx.Uid)
                {
                    case "1":
                        secondBox.Text = text.ElementAt(1).ToString();
                        thirdBox.Focus();
                        break;
                    case "2":
                        thirdBox.Text = text.ElementAt(1).ToString();
                        fourthBox.Focus();
                        break;
                    case "3":
                        fourthBox.Text = text.ElementAt(1).ToString();
                        fourthBox.Focus();
                        break;
                    default:

                        break;
                }
            }
            else
            {
                // A single digit only fills the pasted box and advances focus by one box.
                switch (txbx.Uid)
                {
                    case "1":
                        secondBox.Focus();
                        break;
                    case "2":
                        thirdBox.Focus();
                        break;
                    case "3":
                        fourthBox.Focus();
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Wraps target in a GCHandleProvider and sends its Pointer as the message content through
        /// MVVM Light's default messenger. The messenger delivers synchronously, so receivers run
        /// before the using block disposes the provider. Any exception is written to the console
        /// and swallowed, so a failed notification does not stop the dialog from loading.
        /// </summary>
        private void SendNotificationMessage(object target, string msgName, NotificationMessage.eMsgType msgType = NotificationMessage.eMsgType.eObject)
        {
            try
            {
                using (GCHandleProvider handleProvider = new GCHandleProvider(target))
                {
                    NotificationMessage msg = new NotificationMessage()
                    {
                        MsgName = msgName,
                        MsgType = msgType,
                        MsgContent = handleProvider.Pointer
                    };

                    GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<NotificationMessage>(msg);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SendNotificationMessage exception:" + ex.Message);
            }
        }
    }
}
