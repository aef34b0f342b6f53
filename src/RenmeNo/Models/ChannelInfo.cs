/*
 * Channel record read from JSON. Name goes through the inherited Set call when assigned, while Id
 * is a plain auto-property.
 */
using Newtonsoft.Json;

using NortaRix.Lib.WPF.Models;

namespace RenmeNo.Models
{
    public class ChannelInfo : ObservableObject
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        private string m_Name = null;
        [JsonProperty("Name")]
        public string Name
        {
            get => m_Name;
            set => Set(ref m_Name, value);
        }
    }
}
