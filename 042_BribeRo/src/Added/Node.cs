// Written for 042 (declared nowhere in the tree): a row of ModelsWindow's model tree, as its XAML binds it
// (Text, ToolTip, IsChecked, IsExpanded, Id, Children) and its code fills and walks it.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BribeRo
{
    public class Node : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        string text, toolTip, id;
        bool? isChecked = true; // a new model is selected until the previous selection says otherwise
        bool isExpanded;

        public string Text { get => text; set => Set(ref text, value); }
        /// <summary>The model's source file name; ModelsWindow reports the checked leaves by it.</summary>
        public string ToolTip { get => toolTip; set => Set(ref toolTip, value); }
        public string Id { get => id; set => Set(ref id, value); }
        public bool? IsChecked { get => isChecked; set => Set(ref isChecked, value); }
        public bool IsExpanded { get => isExpanded; set => Set(ref isExpanded, value); }
        public ObservableCollection<Node> Children { get; } = new ObservableCollection<Node>();

        void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
