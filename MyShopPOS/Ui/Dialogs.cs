/*
 * Thin MessageBox wrappers that always show the caption "MyShopPOS"; Confirm is true only on Yes,
 * and App's login loop uses Warn.
 */
using System.Windows;

namespace MyShopPOS.Ui;

public static class Dialogs
{
    public static bool Confirm(string message) =>
        MessageBox.Show(message, "MyShopPOS", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public static void Warn(string message) =>
        MessageBox.Show(message, "MyShopPOS", MessageBoxButton.OK, MessageBoxImage.Warning);
}
