/*
 * Backs a login-code dialog with bindable text. The constructor subscribes to messenger
 * broadcasts, picks a random focus color and loads the label and button captions from application
 * resources. Each setter raises a change notification so that bound views refresh. Later
 * status-update messages replace the displayed error text with a string carried through a
 * GCHandle.
 */
using garvafen.Model;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace garvafen.ViewModel
{
    class LoginCodeDialogViewModel : ViewModelBase, System.ComponentModel.INotifyPropertyChanged
    {
        string _error_status = "";
        public string ErrorStatus
        {
            get { return _error_status; }
            set { _error_status = value;
                OnPropertyChanged("ErrorStatus");
            }
        }

        FocusColor _focus_color;
        public FocusColor focusColor
        {
            get { return _focus_color; }
            set { _focus_color = value; 
                OnPropertyChanged("FocusColor");
            }
        }

        public LoginCodeDialogViewModel()
        {
            GalaSoft.MvvmLight.Messaging.Messenger.Default
                    .Register<NotificationMessage>(this, HandleMessage);

            Random r = new Random();
            // Random.Next(0, 3) excludes its upper bound, so only 0, 1 or 2 is cast to FocusColor,
            // and the choice is traced.
            focusColor = (FocusColor)r.Next(0, 3);
            AppTraceSources.Instance.AppSource.WriteLine(" FocusColor {0}", focusColor);

            // A missing resource leaves its caption empty instead of failing construction, because
            // TryParseResource logs the error and returns an empty string.
            LoginCode = TryParseResource("LOGIN_CODE", "LoginCodeDialogViewModel");
            BtnOK = TryParseResource("OK", "LoginCodeDialogViewModel");
            BtnCancel = TryParseResource("CANCEL", "LoginCodeDialogViewModel");
        }

        string _btn_ok;
        public string BtnOK
        {
            get { return _btn_ok; }
            set
            {
                _btn_ok = value;
                OnPropertyChanged("BtnOK");
            }
        }

        string _btn_cancel;
        public string BtnCancel
        {
            get { return _btn_cancel; }
            set
            {
                _btn_cancel = value;
                OnPropertyChanged("BtnCancel");
            }
        }

        string _login_code;
        public string LoginCode
        {
            get { return _login_code; }
            set{
                _login_code = value;
                OnPropertyChanged("LoginCode");
            }
        }

        void HandleMessage(NotificationMessage msgobj)
        {
            if (msgobj.MsgName == "LoginCodeStatusUpdate")
            {
                // MsgContent must box a GCHandle or this unboxing throws; a target that isn't a
                // string sets ErrorStatus to null.
                GCHandle gch = (GCHandle)msgobj.MsgContent;
                ErrorStatus = gch.Target as string;
            }
        }

        string TryParseResource(string resourceName, string sClass)
        {
            string str = string.Empty;
            try
            {
                // FindResource throws for an absent key, and the cast throws for a non-string
                // resource; both end in the catch block.
                str = (string)Application.Current.FindResource(resourceName);
            }
            catch (Exception e)
            {
                MyBeamOpClient mc = MyBeamOpClient.Instance;
                mc.ManagedLog(LogMsgHandler.Error, "[" + sClass + "][TryParseResource]" + e.Message + "\r\n" + e.StackTrace);
            }
            return str;
        }

    }

}
