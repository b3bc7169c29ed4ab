/*
 * Holds client-wide settings behind a lazily created singleton: a cap on simultaneous connections,
 * a list of connected entries and a remote-view content id. The list and the content id live in
 * static fields, so every AppSettings object sees the same values, not only Instance.
 */
using System.Collections.Generic;
using System.Windows;
using BeamOp;
using Microsoft.Xaml.Behaviors;

namespace garvafen.Model
{
    internal class AppSettings : System.Configuration.ApplicationSettingsBase
    {
        public static readonly int  MaxConnectCount = 4;

        private static readonly object s_gate = new object();
        private static AppSettings _instance;

        private static List<string> _connectedlist = null;

        public static AppSettings Instance
        {
            get
            {
                // The lock ensures only one object is created even when threads race on the first
                // access.
                lock (s_gate)
                {
                    if (_instance == null)
                    {
                        _instance = new AppSettings();
                    }
                }
                return _instance;
            }
        }


        public List<string> ConnectList
        {
            get
            {
                // Created on first read. Assigning null through the setter makes the next read
                // return a fresh empty list.
                if(_connectedlist == null)
                {
                    _connectedlist = new List<string>();
                }
                return _connectedlist;
            }
            set
            {
                _connectedlist = value;
            }
        }

        private static ManagedContentID _remoteviewcontentid;

        public ManagedContentID RemoteViewContentID
        {
            get { return _remoteviewcontentid; }
            set
            {
                lock (s_gate)
                {
                    _remoteviewcontentid = value;
                }
            }
        }
    }
}
