/*
 * Shows a checklist dialog for choosing objects from one source drawing. Surfaces come first under
 * a header, sorted by name; alignments follow, each with its own profiles indented under it.
 * Objects whose key is already linked appear disabled with a hint. Each row's IsChecked setter
 * calls back into the window, which raises notifications for CanOk and OkText so the button
 * follows the checks. After OK, Selected returns the checked enabled items.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Links.Civil.Services;
using Links.Core;

namespace Links.Civil.UI
{
    public sealed class AddRow : INotifyPropertyChanged
    {
        bool _checked;
        internal CivilItem Item;
        /// <summary>
        /// Set by the window once all rows exist; invoked after PropertyChanged on every real
        /// change of IsChecked.
        /// </summary>
        internal System.Action Toggled;

        public bool IsHeader { get; set; }
        public string Header { get; set; }
        public string Text { get; set; }
        public string Hint { get; set; }
        public Thickness Indent { get; set; }
        public bool IsEnabled { get; set; } = true;
        public bool IsChecked
        {
            get { return _checked; }
            set
            {
                // Returning on an unchanged value means select-all over rows that are already
                // checked raises no notifications and no Toggled calls.
                if (_checked == value) return;
                _checked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
                Toggled?.Invoke();
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public partial class AddWindow : Window, INotifyPropertyChanged
    {
        readonly List<AddRow> _rows = new List<AddRow>();

        internal AddWindow(string source, List<CivilItem> items, HashSet<string> linked)
        {
            InitializeComponent();
            FileName = Path.GetFileName(source);
            Folder = Path.GetDirectoryName(source);

            var surfaces = items.Where(i => i.Kind == LinkKind.Surface).OrderBy(i => i.Name).ToList();
            var alignments = items.Where(i => i.Kind == LinkKind.Alignment).ToList();
            if (surfaces.Count > 0)
            {
                _rows.Add(new AddRow { IsHeader = true, Header = "Поверхности (" + surfaces.Count + ")" });
                foreach (var s in surfaces) _rows.Add(Row(s, linked, 0));
            }
            if (alignments.Count > 0)
            {
                _rows.Add(new AddRow { IsHeader = true, Header = "Трассы и профили (" + alignments.Count + ")" });
                foreach (var a in alignments.OrderBy(i => i.Name))
                {
                    _rows.Add(Row(a, linked, 0));
                    // Profiles are matched by Parent equal to the alignment's Name, so a profile
                    // with no matching alignment gets no row, and two alignments with the same
                    // name each list the same profiles; the header count covers alignments only.
                    foreach (var p in items.Where(i => i.Kind == LinkKind.Profile && i.Parent == a.Name).OrderBy(i => i.Name))
                        _rows.Add(Row(p, linked, 24));
                }
            }
            // Wired after every row is built and before the first Refresh, so the initial OK state
            // is raised once.
            foreach (var r in _rows) r.Toggled = Refresh;
            Rows = _rows;
            DataContext = this;
            Refresh();
        }

        static AddRow Row(CivilItem i, HashSet<string> linked, double indent)
        {
            // Matching uses Key, not Name; the hint priority is already linked, then profile, then
            // a non-blank description, else none.
            bool isLinked = linked.Contains(i.Key);
            string hint = isLinked ? "уже подключён"
                : i.Kind == LinkKind.Profile ? "профиль"
                : !string.IsNullOrWhiteSpace(i.Description) ? i.Description : null;
            // Left margin is 4 plus indent: 4 for surfaces and alignments, 28 for profiles.
            return new AddRow { Item = i, Text = i.Name, Hint = hint, IsEnabled = !isLinked,
                Indent = new Thickness(4 + indent, 3, 0, 3) };
        }

        public string FileName { get; }
        public string Folder { get; }
        public List<AddRow> Rows { get; }
        public bool CanOk => _rows.Any(r => r.IsChecked && r.IsEnabled);
        public string OkText
        {
            get
            {
                int n = _rows.Count(r => r.IsChecked && r.IsEnabled);
                return n > 0 ? "Подключить (" + n + ")" : "Подключить";
            }
        }
        /// <summary>
        /// Headers are excluded explicitly as well as disabled rows, so only real items reach the
        /// caller.
        /// </summary>
        internal List<CivilItem> Selected => _rows.Where(r => !r.IsHeader && r.IsChecked && r.IsEnabled).Select(r => r.Item).ToList();

        public event PropertyChangedEventHandler PropertyChanged;
        void Refresh()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanOk"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("OkText"));
        }
        void All_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows.Where(r => !r.IsHeader && r.IsEnabled)) r.IsChecked = true; }
        void None_Click(object sender, RoutedEventArgs e) { foreach (var r in _rows.Where(r => !r.IsHeader && r.IsEnabled)) r.IsChecked = false; }
        /// <summary>
        /// Setting DialogResult closes the modal window and returns true from ShowDialog.
        /// </summary>
        void Ok_Click(object sender, RoutedEventArgs e) { DialogResult = true; }

        /// <summary>
        /// Replaces slot 0 of the merged dictionaries, so the XAML must declare at least one merged
        /// dictionary or the index throws.
        /// </summary>
        public void ApplyTheme(bool dark)
        {
            var u = new System.Uri("/Links.Civil;component/UI/Themes/" + (dark ? "Dark" : "Light") + ".xaml", System.UriKind.Relative);
            Resources.MergedDictionaries[0] = (ResourceDictionary)System.Windows.Application.LoadComponent(u);
        }
    }
}
