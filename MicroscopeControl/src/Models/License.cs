namespace MicroscopeControl.Models
{
    /// <summary>
    /// Whom the software is licensed to, as shown by the startup window. Read from the License
    /// entry of ApplicationSettings.json; it holds no key and unlocks nothing.
    /// </summary>
    public class License
    {
        public string Name { get; set; }

        public string Address { get; set; }
    }
}
