/*
 * Builds the data shown in the about window from the running App: a version string joined with the
 * build's commit, the SQLCipher version queried from the open database, the list of installed
 * features, and the current year. Every setter stores the value and calls OnPropertyChanged with
 * the property's name, so bindings see each assignment made in the constructor. The debug-mode
 * visibility is set once from the App's current flag and then follows the App's DebugModeChanged
 * event.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Evvefen.Strip.Core;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    public class AboutWindowViewModel : ViewModelBase
    {
        private string _version;
        private string license;
        private Visibility _licenseKeyLinkVisibility;
        private Visibility _licenseStatusVisibility;
        private string sqlcipherVersion;
        private IList<InstallFeature> installOptions;
        private string currentYearString;
        private Visibility debugModeVisibility;

        public string Version { get => _version; set { _version = value; OnPropertyChanged(this, "Version"); } }

        public string License { get => license; set { license = value; OnPropertyChanged(this, "License"); } }
        public Visibility LicenseKeyLinkVisibility { get => _licenseKeyLinkVisibility; set { _licenseKeyLinkVisibility = value; OnPropertyChanged(this, "LicenseKeyLinkVisibility"); } }
        public Visibility LicenseStatusVisibility
        { get => _licenseStatusVisibility; set { _licenseStatusVisibility = value; OnPropertyChanged(this, "LicenseStatusVisibility"); } }

        public string SQLCipherVersion
        {
            get { return sqlcipherVersion; }
            set { sqlcipherVersion = value; OnPropertyChanged(this, "SQLCipherVersion"); }
        }

        public IList<InstallFeature> InstallOptions
        {
            get { return installOptions; }
            set { installOptions = value; OnPropertyChanged(this, "InstallOptions"); }
        }

        public string CurrentYearString
        {
            get { return currentYearString; }
            set { currentYearString = value; OnPropertyChanged(this, "CurrentYearString"); }
        }

        public Visibility DebugModeVisibility
        {
            get { return debugModeVisibility; }
            set { debugModeVisibility = value;  OnPropertyChanged(this, "DebugModeVisibility"); }
        }

        public AboutWindowViewModel() : base((App)Application.Current)
        {
            var app = Application.Current as App;
            // Joins the App version with the build commit in parentheses; for example, version 2.1
            // with commit abc123 gives "2.1 (abc123)".
            Version = app.Version() + " (" + BuildConfig.GitCommit + ")";
            // Both license visibilities start collapsed, and nothing else in this class changes
            // them.
            LicenseKeyLinkVisibility = Visibility.Collapsed;
            LicenseStatusVisibility = Visibility.Collapsed;
            
            // Later toggles of the App's debug flag update the visibility through this handler,
            // while the final BindDebugMode call below covers the current value.
            app.DebugModeChanged += (s, a) => BindDebugMode(a);
            SQLCipherVersion = GetSQLCipherVersion(app);
            InstallOptions = app.Installation.GetInstalledFeatures();
            CurrentYearString = DateTime.Now.Year.ToString();

            BindDebugMode(app.DebugMode);
        }

        private void BindDebugMode(bool value)
        {
            DebugModeVisibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        private string GetSQLCipherVersion(App application)
        {
            return $"SQLCipher version {application.Connection.DatabaseConnection.ExecuteScalar("PRAGMA cipher_version;")}";
        }
    }
}
