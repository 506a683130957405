/*
 * Names the script root folder and Python interpreter; JsonRequired makes deserialization fail
 * when either is missing.
 */
using MicroscopeCommon.Models.Settings;
using Newtonsoft.Json;

namespace PyMCSLauncher.Models.Settings {
  public class PyMCSLauncherComponentSettings : BaseComponentSettings<PyMCSLauncherComponent> {
    [JsonRequired]
    public string PyMCSPath { get; set; }
    [JsonRequired]
    public string PythonInterpreter { get; set; }
  }
}
