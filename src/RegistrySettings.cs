/*
 * Holds the user's preferences as public fields and stores them under a per-user registry key. The
 * constructor sets defaults, Load overlays any stored values and resets out-of-range ones, and
 * Save writes every field back. Values are read through lenient helpers that keep the default when
 * a value is missing or cannot be parsed.
 */
using System;
using Microsoft.Win32;

namespace TinyVideoCropperLab
{
    public sealed class RegistrySettings
    {
        /// <summary>
        /// Load falls back to the legacy key when the current one is absent, but Save writes only
        /// to the current key. The first save therefore moves the settings forward and leaves the
        /// legacy key in place.
        /// </summary>
        private const string SettingsRoot = @"Software\GaltaVex\CropBox Lab";
        private const string LegacySettingsRoot = @"Software\GaltaVex\Tiny Video Cropper Lab";

        public string LastInputFolder;
        public string LastOutputFolder;
        public string FfmpegPath;
        public string FfprobePath;
        public int DefaultCrf;
        public string DefaultPreset;
        public bool CopyAudio;
        public bool RemoveAudio;
        public bool KeepAspectRatio;
        public bool CropAspectLocked;
        public string CropAspectPreset;
        public int LastWindowWidth;
        public int LastWindowHeight;

        /// <summary>
        /// Defaults used when no key or value exists; string fields start empty rather than null.
        /// </summary>
        public RegistrySettings()
        {
            DefaultCrf = 18;
            DefaultPreset = "medium";
            KeepAspectRatio = true;
            CropAspectLocked = false;
            CropAspectPreset = "Free";
            LastWindowWidth = 1180;
            LastWindowHeight = 820;
            LastInputFolder = string.Empty;
            LastOutputFolder = string.Empty;
            FfmpegPath = string.Empty;
            FfprobePath = string.Empty;
        }

        public static RegistrySettings Load()
        {
            RegistrySettings s = new RegistrySettings();
            // Only one key is read: if the current key exists, the legacy key is ignored, even for
            // values the current key lacks.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsRoot) ?? Registry.CurrentUser.OpenSubKey(LegacySettingsRoot))
            {
                if (key == null)
                {
                    return s;
                }

                s.LastInputFolder = ReadString(key, "LastInputFolder", s.LastInputFolder);
                s.LastOutputFolder = ReadString(key, "LastOutputFolder", s.LastOutputFolder);
                s.FfmpegPath = ReadString(key, "FfmpegPath", s.FfmpegPath);
                s.FfprobePath = ReadString(key, "FfprobePath", s.FfprobePath);
                s.DefaultCrf = ReadInt(key, "DefaultCrf", s.DefaultCrf);
                s.DefaultPreset = ReadString(key, "DefaultPreset", s.DefaultPreset);
                s.CopyAudio = ReadBool(key, "CopyAudio", s.CopyAudio);
                s.RemoveAudio = ReadBool(key, "RemoveAudio", s.RemoveAudio);
                s.KeepAspectRatio = ReadBool(key, "KeepAspectRatio", s.KeepAspectRatio);
                s.CropAspectLocked = ReadBool(key, "CropAspectLocked", s.CropAspectLocked);
                s.CropAspectPreset = ReadString(key, "CropAspectPreset", s.CropAspectPreset);
                s.LastWindowWidth = ReadInt(key, "LastWindowWidth", s.LastWindowWidth);
                s.LastWindowHeight = ReadInt(key, "LastWindowHeight", s.LastWindowHeight);
            }

            // A stored CRF outside 0..51 resets to 18, and an empty preset name gets its default
            // back. The preset name is not checked against known presets here, and the window
            // sizes are not checked at all.
            if (s.DefaultCrf < 0 || s.DefaultCrf > 51)
            {
                s.DefaultCrf = 18;
            }
            if (string.IsNullOrEmpty(s.DefaultPreset))
            {
                s.DefaultPreset = "medium";
            }
            if (string.IsNullOrEmpty(s.CropAspectPreset))
            {
                s.CropAspectPreset = "Free";
            }

            return s;
        }

        public void Save()
        {
            // CreateSubKey opens the key or creates it. Null strings are written as empty or as
            // their defaults, and booleans as DWORD 1 or 0.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsRoot))
            {
                if (key == null)
                {
                    return;
                }
                key.SetValue("LastInputFolder", LastInputFolder ?? string.Empty, RegistryValueKind.String);
                key.SetValue("LastOutputFolder", LastOutputFolder ?? string.Empty, RegistryValueKind.String);
                key.SetValue("FfmpegPath", FfmpegPath ?? string.Empty, RegistryValueKind.String);
                key.SetValue("FfprobePath", FfprobePath ?? string.Empty, RegistryValueKind.String);
                key.SetValue("DefaultCrf", DefaultCrf, RegistryValueKind.DWord);
                key.SetValue("DefaultPreset", DefaultPreset ?? "medium", RegistryValueKind.String);
                key.SetValue("CopyAudio", CopyAudio ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("RemoveAudio", RemoveAudio ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("KeepAspectRatio", KeepAspectRatio ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("CropAspectLocked", CropAspectLocked ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("CropAspectPreset", CropAspectPreset ?? "Free", RegistryValueKind.String);
                key.SetValue("LastWindowWidth", LastWindowWidth, RegistryValueKind.DWord);
                key.SetValue("LastWindowHeight", LastWindowHeight, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Any non-null value is converted to text, so a DWORD 5 reads as "5".
        /// </summary>
        private static string ReadString(RegistryKey key, string name, string fallback)
        {
            object value = key.GetValue(name);
            if (value == null)
            {
                return fallback;
            }
            return Convert.ToString(value);
        }

        /// <summary>
        /// Accepts a DWORD directly or a string holding an integer, such as "23" giving 23;
        /// anything else returns the fallback.
        /// </summary>
        private static int ReadInt(RegistryKey key, string name, int fallback)
        {
            object value = key.GetValue(name);
            if (value is int)
            {
                return (int)value;
            }
            int parsed;
            if (value != null && int.TryParse(Convert.ToString(value), out parsed))
            {
                return parsed;
            }
            return fallback;
        }

        /// <summary>
        /// Accepts a DWORD (non-zero means true), a True/False string in any letter case, or a
        /// numeric string such as "0" or "1"; otherwise the fallback is returned.
        /// </summary>
        private static bool ReadBool(RegistryKey key, string name, bool fallback)
        {
            object value = key.GetValue(name);
            if (value is int)
            {
                return (int)value != 0;
            }
            bool parsed;
            if (value != null && bool.TryParse(Convert.ToString(value), out parsed))
            {
                return parsed;
            }
            int asInt;
            if (value != null && int.TryParse(Convert.ToString(value), out asInt))
            {
                return asInt != 0;
            }
            return fallback;
        }
    }
}
