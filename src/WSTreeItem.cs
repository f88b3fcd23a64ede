/*
 * A tree node for roots, accounts and workspaces. Each node is itself an observable collection of
 * nodes and carries a name, an image, a node kind, and an account id and a workspace id. Name's
 * setter raises PropertyChanged; Image and Children are plain auto-properties and raise nothing
 * when replaced.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ZENTAVIK.SELNELIX.PassageDrive {
    public class WSTreeItem : ObservableCollection<WSTreeItem>, INotifyPropertyChanged {
        private string _Name = "";
        public string Name {
            get { return _Name; }
            set {
                _Name = value;
                NotifyPropertyChanged("Name");
            }
        }
        public object Image { get; set; }
        /// <summary>
        /// This is a separate collection from the node's own items, and the constructor never sets
        /// it, so it stays null until assigned.
        /// </summary>
        public ObservableCollection<WSTreeItem> Children { get; set; }

        public NodeType Type;
        public enum NodeType { Root, Account, Workspace };
        public string OneDriveCid;
        public string WorkspaceID;

        public WSTreeItem(string _name, object _image, WSTreeItem.NodeType _type) {
            // An exception here is only logged at DeepDebug level, and any field not yet reached
            // keeps its default value.
            try {
                Name = _name;
                Image = _image;
                Type = _type;
                OneDriveCid = "";
                WorkspaceID = "";
            } catch (Exception _x) {
                Log.Write(LogLevels.DeepDebug, _x.ToString());
            }
        }

        /// <summary>
        /// Overrides the collection's protected event; NotifyPropertyChanged checks for subscribers
        /// first, so raising it with none does nothing.
        /// </summary>
        protected override event PropertyChangedEventHandler PropertyChanged;
        protected virtual void NotifyPropertyChanged(string name) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
