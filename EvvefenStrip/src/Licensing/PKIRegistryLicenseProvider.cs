/*
 * Looks up license keys stored per component under the current user's registry and accepts them
 * only when Validator approves. The static constructor fixes the subkey path once from the entry
 * assembly's attributes, and LicenseCheck's SaveCommand writes to that same path.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Evvefen.StripLib.Licensing;

namespace Evvefen.Strip.Licensing {

  public class PKIRegistryLicenseProvider : LicenseProvider {

    public static string RegistrySubKey { get; set; }

    static PKIRegistryLicenseProvider() {
      string company = null;
      string product = null;
      string title = null;
      string assemblyName = Assembly.GetEntryAssembly().GetName().Name;

      var attributes = Attribute.GetCustomAttributes(Assembly.GetEntryAssembly());

      foreach (var attribute in attributes) {
        if (attribute.GetType() == typeof(AssemblyProductAttribute)) {
          product = ((AssemblyProductAttribute)attribute).Product;
        }
        if (attribute.GetType() == typeof(AssemblyTitleAttribute)) {
          title = ((AssemblyTitleAttribute)attribute).Title;
        }
        if (attribute.GetType() == typeof(AssemblyCompanyAttribute)) {
          company = ((AssemblyCompanyAttribute)attribute).Company;
        }
      }

      // Product falls back to title, then to the assembly name; for example, no company, product
      // or title and an assembly named MyApp give Software\MyApp\LicenseKeys.
      if (string.IsNullOrEmpty(company)) {
        RegistrySubKey = String.Format("Software\\{0}\\LicenseKeys", product ?? title ?? assemblyName);
      } else {
        RegistrySubKey = String.Format("Software\\{0}\\{1}\\LicenseKeys", company, product ?? title ?? assemblyName);
      }
    }

    public override System.ComponentModel.License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {;

      // A missing subkey and a rejected value take the same failure path: LicenseException when
      // allowExceptions is set, otherwise null.
      RegistryKey subkey = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
      if (subkey != null) {
        var licenseKey = (string)subkey.GetValue(type.GUID.ToString());

        if (Validator.IsLicenseValid(licenseKey)) {
          return new PKIRegistryLicense(licenseKey);
        }
      }

      if (allowExceptions) {
        throw new LicenseException(type, instance, "The license key is invalid");
      }

      return null;
    }
  }
}
