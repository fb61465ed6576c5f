using UnityEngine;

namespace DalraDor.Config
{
    /// <summary>The game's configuration.</summary>
    public class ConfigData : SingletonClass<ConfigData>
    {
        public class SystemSettingData
        {
            public int ScreenWidth = Screen.width;
            public int ScreenHeight = Screen.height;
        }

        /// <summary>The folder of the settings files, under the save root.</summary>
        public string SaveFolder = "config";

        public SystemSettingData SystemSetting = new SystemSettingData();
    }
}
