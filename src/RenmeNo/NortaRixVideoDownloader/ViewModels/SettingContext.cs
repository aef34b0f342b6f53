/*
 * Holds the downloader's user settings and persists them to two JSON files in the application data
 * folder. Save writes the whole object to settings.json and Clear deletes that file; Load reads
 * back only the two close-behaviour flags from it, and the file merely existing marks the choice
 * as remembered. settings2.json holds the transcode options: Save2 writes them as three keys and
 * Load reads them key by key. Load ends by forcing software transcoding when hardware transcoding
 * is not supported.
 */
using RenmeNo.NortaRixVideoDownloader.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NortaRix.Lib.WPF.Helpers;
using NortaRix.Lib.WPF.Models;
using static RenmeNo.Models.Enums;
using RenmeNo.ViewModels;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;

namespace RenmeNo.NortaRixVideoDownloader.ViewModels
{
    public class SettingContext : ObservableObject
    {
        /// <summary>
        /// Excluded from both XML and JSON serialization, so Save never writes it; VMSetting sets
        /// it while its window is open.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public bool IsShowing { get; [MethodImpl(MethodImplOptions.Synchronized)] internal set; }

        private bool _isHideToSysTray;
        /// <summary>
        /// This setter and the other Synchronized ones lock on the instance while writing, but
        /// getters read without locking. Unlike IsTrascodeFps and TrancodeType, they bypass Set and
        /// raise no change notification.
        /// </summary>
        public bool IsHideToSysTray
        {
            get { return _isHideToSysTray; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _isHideToSysTray = value;
            }
        }

        private bool _isShutdown;
        public bool IsShutdown
        {
            get { return _isShutdown; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _isShutdown = value;
            }
        }

        private bool _isRemember;
        public bool IsRemember
        {
            get { return _isRemember; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _isRemember = value;
            }
        }

        private bool m_IsTrascodeFps;
        public bool IsTrascodeFps
        {
            get { return m_IsTrascodeFps; }
            set { Set(ref m_IsTrascodeFps, value); }
        }

        private TrancodeType m_TrancodeType;
        public TrancodeType TrancodeType
        {
            get { return m_TrancodeType; }
            set { Set(ref m_TrancodeType, value); }
        }

        private bool _isFirstShowTrascodeFpsWarning;
        public bool IsFirstShowTrascodeFpsWarning
        {
            get { return _isFirstShowTrascodeFpsWarning; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _isFirstShowTrascodeFpsWarning = value;
            }
        }


        /// <summary>
        /// Steps inside the try run only while the earlier ones succeed: a malformed settings.json
        /// is logged, and settings2.json is then not read at all.
        /// </summary>
        public void Load()
        {
            try
            {
                //settings.json
                var filePath = Helper.GetApplicaionDataPath("settings.json");
                if (File.Exists(filePath))
                {
                    var model = JsonConvert.DeserializeObject<SettingContext>(File.ReadAllText(filePath));
                    if (model != null)
                    {
                        // A readable settings.json counts as a remembered choice, whatever
                        // IsRemember value the file itself stores.
                        this.IsRemember = true;
                        this.IsHideToSysTray = model.IsHideToSysTray;
                        this.IsShutdown = model.IsShutdown;

                        // Keeps exactly one flag set: a file with both flags false, or both true,
                        // is read as hide-to-tray with IsShutdown false.
                        if (this.IsHideToSysTray == this.IsShutdown)
                        {
                            this.IsHideToSysTray = true;
                            this.IsShutdown = false;
                        }
                    }
                }

                //settings2.json
                filePath = Helper.GetApplicaionDataPath("settings2.json");
                if (File.Exists(filePath))
                {
                    var json = JObject.Parse(File.ReadAllText(filePath));
                    JToken token = null;
                    // A missing key leaves the current value untouched; a token that cannot
                    // convert throws into the catch below.
                    if (json.TryGetValue(nameof(IsTrascodeFps), out token))
                        this.IsTrascodeFps = token.Value<bool>();
                    if (json.TryGetValue(nameof(IsFirstShowTrascodeFpsWarning), out token))
                        this.IsFirstShowTrascodeFpsWarning = token.Value<bool>();
                    if (json.TryGetValue(nameof(TrancodeType), out token))
                        this.TrancodeType = (TrancodeType)token.Value<int>();
                }
            }
            catch (Exception e)
            {
                LibHelper.LogFatal(e);
            }

            // Runs after the catch, so even a failed read ends with this override: without
            // hardware support, TrancodeType becomes Software whatever settings2.json held.
            if (!VMLocator.VMUserInfo.IsSupportHardwareTranscode)
            {
                this.TrancodeType = TrancodeType.Software;
            }
        }

        public void Save()
        {
            // Set before serializing so the written file carries IsRemember true. The file holds
            // every public property except IsShowing, including the transcode options, which Load
            // ignores here.
            this.IsRemember = true;
            try
            {
                System.IO.File.WriteAllText(Helper.GetApplicaionDataPath("settings.json"), JsonConvert.SerializeObject(this));
            }
            catch (Exception e)
            {
                LibHelper.LogFatal(e);
            }
        }

        public void Save2()
        {
            try
            {
                var json = new JObject();
                json.Add(nameof(IsTrascodeFps), this.IsTrascodeFps);
                json.Add(nameof(IsFirstShowTrascodeFpsWarning), this.IsFirstShowTrascodeFpsWarning);
                // Stored as an int, matching Load's int read that is cast back to the enum.
                json.Add(nameof(TrancodeType), (int)this.TrancodeType);
                System.IO.File.WriteAllText(Helper.GetApplicaionDataPath("settings2.json"), json.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                LibHelper.LogFatal(e);
            }
        }

        public void Clear()
        {
            try
            {
                var filePath = Helper.GetApplicaionDataPath("settings.json");
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                // Reached only when the delete did not throw. settings2.json is left in place, so
                // the transcode options survive a Clear.
                this.IsRemember = false;
            }
            catch (Exception e)
            {
                LibHelper.LogFatal(e);
            }
        }
    }
}
