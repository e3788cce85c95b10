/*
 * Hosts the palette content as a user control whose bindings read a MainViewModel, and swaps its
 * theme the same way the add dialog does.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Links.Civil.Services;

namespace Links.Civil.UI
{
    public partial class MainPalette : UserControl
    {
        static MainPalette()
        {
            // Регистрирует схему pack:// до загрузки разметки.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
        }

        public MainPalette(MainViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Overwrites merged dictionary slot 0 with the Dark or Light theme, which requires that
        /// slot to exist.
        /// </summary>
        public void ApplyTheme(bool dark)
        {
            var u = new Uri("/Links.Civil;component/UI/Themes/" + (dark ? "Dark" : "Light") + ".xaml", UriKind.Relative);
            Resources.MergedDictionaries[0] = (ResourceDictionary)System.Windows.Application.LoadComponent(u);
        }
    }
}
