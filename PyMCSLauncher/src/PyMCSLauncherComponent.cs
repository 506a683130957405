/*
 * Builds an "Advanced modules" menu of Python scripts and launches them on click. Initialize scans
 * versioned folders under the configured root that match the host application's major and minor
 * version, and turns each script's header line into a label and a command line, grouped per
 * version. GetUI turns that dictionary into menu items, and clicking an item runs the interpreter
 * with that item's command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using MicroscopeCommon.Services;
using MicroscopeCommon.Services.Components;
using MicroscopeCommon.UI.ComponentUIBundle;
using PyMCSLauncher.Models.Settings;

namespace PyMCSLauncher {
  public class PyMCSLauncherComponent : BaseComponent {
    private PyMCSLauncherComponentSettings _settings;
    /// <summary>
    /// Maps each folder version to its scripts as (menu label, interpreter arguments) pairs; GetUI
    /// reads it, so Initialize must run first.
    /// </summary>
    private Dictionary<Version, List<Tuple<string, string>>> _pyMCSScripts;

    public override string Initialize(string name, string label, MicroscopeAppServices services) {
      string errorMessage = base.Initialize(name, label, services);
      if (errorMessage != null)
        return errorMessage;

      errorMessage = services.SettingsManager.LoadComponentSettings(name, out _settings);
      if (errorMessage != null)
        return "Settings are not valid. " + errorMessage;

      Version ccVersion = Assembly.GetEntryAssembly().GetName().Version;
      // For entry assembly version 3.1.x the prefix is "v3.1.", so "v3.1.4" qualifies and parses
      // to 3.1.4, while "v3.10.0" and "v3.1.beta" are skipped.
      var reFolderCCVersion = $"v{ccVersion.Major}.{ccVersion.Minor}.";
      string pyMCSHeaderLineStart = "#";

      _pyMCSScripts = new Dictionary<Version, List<Tuple<string, string>>>();

      // A missing root folder is not an error; the component then offers no scripts.
      if (Directory.Exists(_settings.PyMCSPath)) {
        foreach (var folder in Directory.GetDirectories(_settings.PyMCSPath)) {
          var folderName = new DirectoryInfo(folder).Name;
          //use this folder only if version is ok
          if (folderName.StartsWith(reFolderCCVersion)
            && Version.TryParse(folderName.Substring("v".Length), out Version versionPyMCS)
            && Directory.Exists(Path.Combine(folder, "scripts"))) {
            //look for scripts
            foreach (var filePath in Directory.GetFiles(Path.Combine(folder, "scripts"), "*.py")) {
              //get first line only!
              var firstLine = File.ReadLines(filePath).FirstOrDefault();
              //check if valid
              if (firstLine != null
                && firstLine.StartsWith(pyMCSHeaderLineStart)
                && firstLine.Substring(pyMCSHeaderLineStart.Length).Trim().Length > 0) {
                //add to dict
                if (!_pyMCSScripts.ContainsKey(versionPyMCS))
                  _pyMCSScripts.Add(versionPyMCS, new List<Tuple<string, string>>());
                // For example, first line "# Align stage" in align.py gives label "Align stage"
                // and arguments -E "<folder>/gui/script_gui.py" "align", so each script runs
                // through its folder's GUI wrapper.
                var scriptLabel = firstLine.Substring(pyMCSHeaderLineStart.Length).Trim();
                var arguments = "-E \"" + Path.Combine(folder, "gui", "script_gui.py") + "\" \"" + Path.GetFileNameWithoutExtension(filePath) + "\"";
                _pyMCSScripts[versionPyMCS].Add(Tuple.Create(scriptLabel, arguments));
              }
            }
          }
        }
      }

      return null; //no error
    }

    public override ComponentUIBundle GetUI() {
      List<MenuItemInfo> menuItems = new List<MenuItemInfo>();

      // Every key shares the host's major and minor, so build then revision decides the order; a
      // missing revision is -1 and sorts below 0.
      var sortedLatestFirstVersions = _pyMCSScripts.Keys.OrderByDescending(v => v.Build).ThenByDescending(v => v.Revision).ToList();

      bool firstVersion = true;
      bool advancedModulesItem = false;
      foreach (var version in sortedLatestFirstVersions) {
        //add to menu
        List<string> parentMenus = new List<string> { "_Advanced modules" };
        if (!firstVersion) {
          if (!advancedModulesItem) {
            // Copied before "v{version}" is appended below, so the single separator stays directly
            // under "_Advanced modules", between the newest items and the older submenus.
            menuItems.Add(new MenuItemInfo(new Separator(), parentMenus.ToList().AsReadOnly()));
            advancedModulesItem = true;
          }
          // Each older version gets its own submenu, e.g. "v3.1.2".
          parentMenus.Add($"v{version}");
        }
        foreach (var label_cmdLine in _pyMCSScripts[version]) {
          var item = new MenuItem();
          item.Header = label_cmdLine.Item1;
          item.Tag = label_cmdLine.Item2;
          item.Click += PyMCSScriptMenuItem_Click;
          menuItems.Add(new MenuItemInfo(item, parentMenus.AsReadOnly()));
        }
        firstVersion = false;
      }

      return new ComponentUIBundle(null, null, menuItems.AsReadOnly());
    }

    private void PyMCSScriptMenuItem_Click(object sender, RoutedEventArgs e) {
      // Tag holds the argument string built in Initialize.
      string cmdLine = (string)(sender as MenuItem).Tag;
      var psi = new ProcessStartInfo() {
        FileName = _settings.PythonInterpreter,
        Arguments = cmdLine,
        UseShellExecute = true
      };
      Process.Start(psi);
    }
  }
}
