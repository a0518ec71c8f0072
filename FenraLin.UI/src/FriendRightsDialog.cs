/*
 * Shows three check boxes seeded from the friend's current grants and, on OK, copies their states
 * into Rights in the same order as the constructor's tuple. Until OnOk runs, Rights keeps its
 * default of all false.
 */
using Avalonia.Controls;

namespace FenraLin.UI
{
    /// <summary>The three grants a friend can be given.</summary>
    internal sealed class FriendRightsDialog : NcDialog
    {
        private readonly CheckBox _online;
        private readonly CheckBox _map;
        private readonly CheckBox _modify;
        public (bool Online, bool Map, bool Modify) Rights { get; private set; }

        public FriendRightsDialog(string name, (bool, bool, bool) now) : base(name + " may…", 520)
        {
            AddLabel("What " + name + " may do:");
            _online = Add(new CheckBox { Content = "See when I'm online", IsChecked = now.Item1 });
            _map = Add(new CheckBox { Content = "Find me on the map", IsChecked = now.Item2 });
            _modify = Add(new CheckBox { Content = "Edit, delete or take my objects", IsChecked = now.Item3 });
            AddLabel("Editing your objects is a lot of trust: they can change or take anything you've rezzed.", Note);
            Ok.Content = "Save";
            AddButtons();
        }

        protected override void OnOk()
        {
            // IsChecked is a nullable bool, so comparing with true turns an unset box into false
            // rather than null.
            Rights = (_online.IsChecked == true, _map.IsChecked == true, _modify.IsChecked == true);
        }
    }
}
