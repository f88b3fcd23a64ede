// Stand-in for the redirect filter driver's control library (FWPFramework), a Windows driver
// that cannot run here. It keeps the redirect rules each application commits so that they can be
// read back; rules set in a transaction that is aborted, or never committed, are dropped. It
// refuses a rule whose paths are not absolute.
using System;
using System.Collections.Generic;
using System.IO;
using FWPFramework.Interface;

namespace FWPFramework.Interface
{
    public class RedirectSettingData
    {
        public string SourcePath { get; }
        public string DestinationPath { get; }
        public int Flags { get; }
        public int Priority { get; }

        public RedirectSettingData(string sourcePath, string destinationPath, int flags, int priority)
        {
            SourcePath = sourcePath;
            DestinationPath = destinationPath;
            Flags = flags;
            Priority = priority;
        }
    }

    public interface IDatalessCtrl
    {
        int TransactionBegin();
        void SetUserProfileRedirect(List<RedirectSettingData> settings, uint priority);
        void TransactionCommit(int transactionId);
        void TransactionAbort(int transactionId);
    }
}

namespace FWPFramework.InterProcess
{
    public class FWPFControl
    {
        private static readonly Dictionary<uint, List<RedirectSettingData>> _committed = new Dictionary<uint, List<RedirectSettingData>>();

        private DatalessCtrl _ctrl;

        /// <summary>
        /// The redirect rules committed so far for an application.
        /// </summary>
        public static List<RedirectSettingData> GetCommittedRedirects(uint appId)
        {
            lock (_committed)
            {
                List<RedirectSettingData> list;
                return _committed.TryGetValue(appId, out list) ? new List<RedirectSettingData>(list) : new List<RedirectSettingData>();
            }
        }

        public void Open(uint appId)
        {
            _ctrl = new DatalessCtrl(appId);
        }

        public IDatalessCtrl GetDatalessCtrl()
        {
            if (_ctrl == null) throw new InvalidOperationException("The control is not open.");
            return _ctrl;
        }

        public void Close()
        {
            _ctrl = null;
        }

        private class DatalessCtrl : IDatalessCtrl
        {
            private readonly uint _appId;
            private int _transactionId;
            private List<RedirectSettingData> _pending;

            public DatalessCtrl(uint appId)
            {
                _appId = appId;
            }

            public int TransactionBegin()
            {
                _pending = new List<RedirectSettingData>();
                return ++_transactionId;
            }

            public void SetUserProfileRedirect(List<RedirectSettingData> settings, uint priority)
            {
                if (_pending == null) throw new InvalidOperationException("No transaction.");
                if (settings.Exists(s => !Path.IsPathRooted(s.SourcePath) || !Path.IsPathRooted(s.DestinationPath)))
                {
                    throw new ArgumentException("A redirect needs absolute paths.");
                }
                _pending.AddRange(settings);
            }

            public void TransactionCommit(int transactionId)
            {
                if (_pending == null || transactionId != _transactionId) throw new InvalidOperationException("No such transaction.");
                lock (_committed)
                {
                    if (!_committed.ContainsKey(_appId)) _committed[_appId] = new List<RedirectSettingData>();
                    _committed[_appId].AddRange(_pending);
                }
                _pending = null;
            }

            public void TransactionAbort(int transactionId)
            {
                _pending = null;
            }
        }
    }
}
