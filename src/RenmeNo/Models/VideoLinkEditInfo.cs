/*
 * Editable video link entry whose name is cleaned into a valid file name as it is typed. Name
 * mirrors each accepted EditingName and can change only through it.
 */
using Newtonsoft.Json;

using NortaRix.Lib.WPF.Models;

using System.IO;
using System.Linq;
using System.Text;

namespace RenmeNo.Models
{
    /// <summary>
    /// 视频链接编辑
    /// </summary>
    public class VideoLinkEditInfo : DataErrorObservableObject
    {
        private string m_EditingName = null;
        public string EditingName
        {
            get => m_EditingName;
            set
            {
                value = value?.Trim() ?? string.Empty;

                // A changed, non-empty value has its spaces turned into underscores and its
                // invalid file name characters dropped. For example, " my clip?.ts " trims to "my
                // clip?.ts" and becomes "my_clip.ts".
                if (value.Length > 0 && m_EditingName != value)
                {
                    var sb = new StringBuilder(value.Length);
                    var invalidChars = Path.GetInvalidFileNameChars();
                    foreach (var c in value)
                    {
                        if (' ' == c)
                            sb.Append('_');
                        else if (!invalidChars.Contains(c))
                            sb.Append(c);
                    }
                    value = sb.ToString();
                    sb.Clear();
                }

                // An entry that cleans down to nothing keeps the old name and raises the change
                // again, so the bound editor shows the old name once more.
                if (value.Length == 0 && !string.IsNullOrEmpty(m_EditingName))
                {
                    RaisePropertyChanged(nameof(EditingName));
                }
                else if (Set(ref m_EditingName, value))
                {
                    Name = m_EditingName;
                }
            }
        }

        public bool IsSelected { get; set; }

        public string Name { get; private set; }

        public string Url { get; set; }

        public int StartIndex { get; set; }

        public int Length { get; set; }
    }
}
