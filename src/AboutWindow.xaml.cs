/*
 * Fills the about dialog's text fields from AppInfo, and makes the project-site text clickable to
 * open the giveaway site when that address is set.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using TaskbarLauncher.Services;

namespace TaskbarLauncher;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        AuthorText.Text = "Alex Example";
        VersionText.Text = AppInfo.Version;
        BuildText.Text = AppInfo.Build;
        ConfigPathText.Text = "config.json beside TaskbarLauncher.exe";

        // A null, empty or whitespace-only address counts as unset, so the text stays a plain
        // message with no click handler.
        if (string.IsNullOrWhiteSpace(AppInfo.GiveawaySiteUrl))
        {
            ProjectSiteText.Text = "Project giveaway site link will be added after review.";
        }
        else
        {
            ProjectSiteText.Text = "";

            ProjectSiteText.Cursor = Cursors.Hand;
            ProjectSiteText.MouseLeftButtonUp += (_, _) => OpenUrl(AppInfo.GiveawaySiteUrl);
        }
    }

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the shell open the address with its default handler, such as the
        // browser.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        });
    }

    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
