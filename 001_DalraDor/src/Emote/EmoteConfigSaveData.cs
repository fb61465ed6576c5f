/*
 * Serializable mirror of the EmoteConfig state, flattened into lists because Unity's JsonUtility
 * does not serialize dictionaries. MakeSetting snapshots the singleton before saving, and
 * ExportSetting copies a loaded snapshot back into it, matching entries by key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalraDor.Emote
{
	/// <summary>
	/// This top-level ChSetting is separate from EmoteConfig.ChSetting. header holds the lowercase
	/// character key, and the effect flags are flattened out of Eff.
	/// </summary>
	[Serializable]
	class ChSetting
	{
		[SerializeField]
		public string header;
		public bool effToFade = false;
		public bool effLip = true;
		public bool effBlink = true;
		public bool effInertia = true;
		public bool effDif = true;
		public bool motion = true;
	}
	/// <summary>
	/// One saved inertia level, keyed by its label in part.
	/// </summary>
	[Serializable]
	class InertiaLevel
	{
		[SerializeField]
		public string part;
		public int lv = 100;
	}
    [Serializable]
    class InertiaEnable
    {
		[SerializeField]
		public string part;
		public bool enable = true;
    }

    /// <summary>
    /// Marked Serializable so JsonUtility writes the nested lists.
    /// </summary>
    [Serializable]
	class Setting
	{
		[SerializeField]
		public List<ChSetting> chSetting = new List<ChSetting>();
		public List<InertiaEnable> inertiaEnable = new List<InertiaEnable>();
		public List<InertiaLevel> inertiaLevel = new List<InertiaLevel>();
		public void MakeSetting()
		{
			EmoteConfig econfig = SingletonClass<EmoteConfig>.Instance;
			// The lists are cleared first, so calling MakeSetting twice on one instance does not
			// duplicate entries.
			this.chSetting.Clear();
			this.inertiaEnable.Clear();
			this.inertiaLevel.Clear();
			foreach (var ch in econfig.chSetting)
			{
				ChSetting config = new ChSetting() {
					header = ch.Key,
					effToFade = ch.Value.eff_to_fade,
					effLip = ch.Value.eff.lip,
					effBlink = ch.Value.eff.blink,
					effInertia = ch.Value.eff.iner,
					effDif = ch.Value.eff.dif,
					motion = ch.Value.motion,
				};
				this.chSetting.Add(config);
			}
			foreach(var on in econfig.InertiaEnable)
			{
				InertiaEnable iu = new InertiaEnable()
				{
					part = on.Key,
					enable = on.Value
				};
				this.inertiaEnable.Add(iu);
			}
			foreach(var lv in econfig.InertiaLevel)
			{
				InertiaLevel iv = new InertiaLevel()
				{
					part = lv.Key,
					lv = lv.Value
				};
				this.inertiaLevel.Add(iv);
			}
		}
		/// <summary>
		/// Entries whose key is not registered in the singleton are skipped, so loading never adds
		/// characters or labels. Loaded levels are written directly and are not clamped to 0..200.
		/// </summary>
		public void ExportSetting()
		{
			EmoteConfig econfig = SingletonClass<EmoteConfig>.Instance;
			foreach(var e in this.chSetting)
			{
				if (econfig.chSetting.ContainsKey(e.header))
				{
					var ec = econfig.chSetting[e.header];
					ec.eff_to_fade = e.effToFade;
					ec.eff.lip = e.effLip;
					ec.eff.blink = e.effBlink;
					ec.eff.iner = e.effInertia;
					ec.eff.dif = e.effDif;
					ec.motion = e.motion;
				}
			}
			foreach(var un in this.inertiaEnable)
			{
				if (econfig.InertiaEnable.ContainsKey(un.part))
					econfig.InertiaEnable[un.part] = un.enable;
			}
			foreach(var ul in this.inertiaLevel)
			{
				if (econfig.InertiaLevel.ContainsKey(ul.part))
					econfig.InertiaLevel[ul.part] = ul.lv;
			}
		}
	}
}
