/*
 * Drives named animation variables on an EmotePlayer. PrmList holds each variable's lasting state
 * (base pos, shift, speed, scale), VarMap holds running transitions, and playingVoiceVal holds
 * override values for names registered with a leading '&', used while playingVoice is true. Set,
 * ApendShift, SetVariable and the scale setters record changes and raise bUpdate; the caller sets
 * the frame with SetFrame, then Decode rebuilds the scaled points, writes each transition's
 * current value to the player, stores it back as pos and drops finished transitions.
 */
using System;
using System.Collections.Generic;
using Emote.Core;
using UnityEngine;
namespace DalraDor.Emote
{
	public class Variable
	{
		public bool playingVoice
		{
			get
			{
				return this._playingVoice;
			}
			// On, every override value goes to the player; off, each is restored from its PrmList
			// pos, so every override key also needs a PrmList entry or the dictionary indexer
			// throws.
			set
			{
				if (value)
				{
					foreach (KeyValuePair<string, float> keyValuePair in this.playingVoiceVal)
					{
						this.lpPlayer.SetVariable(keyValuePair.Key, keyValuePair.Value, 0f, 0f);
					}
				}
				else
				{
					foreach (KeyValuePair<string, float> voicePair in this.playingVoiceVal)
					{
						Variable.Prm prm = this.PrmList[voicePair.Key];
						this.lpPlayer.SetVariable(voicePair.Key, prm.pos, 0f, 0f);
					}
				}
				this._playingVoice = value;
			}
		}

		public Variable(EmotePlayer pl)
		{
			this.lpPlayer = pl;
			this.dwFrame = 0U;
			this.bEff = true;
			this.bUpdate = false;
		}

		~Variable()
		{
		}

		public void SetPlayer(EmotePlayer pl)
		{
			this.lpPlayer = pl;
		}

		public void Reset()
		{
			this.VarMap.Clear();
			this.PrmList.Clear();
			this.playingVoiceVal.Clear();
			this.bUpdate = true;
		}

		public void ResetVarMap()
		{
			this.VarMap.Clear();
			this.bUpdate = true;
		}

		public void ClearVoiceVal()
		{
			this.playingVoiceVal.Clear();
			this.bUpdate = true;
		}

		public void SetFrame(uint frame)
		{
			this.dwFrame = frame;
		}

		/// <summary>
		/// A leading '&amp;' registers a voice override stored without the '&amp;' and starting at
		/// 0, adding nothing to PrmList; other names get default Prm state. Existing keys are left
		/// as they are.
		/// </summary>
		public void Regist(string v)
		{
			if (v.StartsWith('&'))
			{
				string key = v.Substring(1);
				if (!this.playingVoiceVal.ContainsKey(key))
				{
					this.playingVoiceVal.Add(key, 0f);
				}
			}
			else if (!this.PrmList.ContainsKey(v))
			{
				Variable.Prm prm = new Variable.Prm();
				prm.speed = 1f;
				prm.prmscale = 1f;
				prm.pos = 0f;
				prm.shift = 0f;
				prm.mark = false;
				prm.update = false;
				prm.shift_type = Chain.INTER.FIX;
				prm.shift_frame = 0;
				this.PrmList.Add(v, prm);
			}
			this.bUpdate = true;
		}

		/// <summary>
		/// For an '&amp;' name only a registered override value changes. Otherwise starts or
		/// restarts a one-segment transition from start to end over frame frames from the current
		/// frame, taking speed and prmscale from PrmList (1 when absent); fin is the value used
		/// once it finishes or is skipped, and scl decides whether start is scaled too.
		/// </summary>
		public void Set(string name, int frame, Chain.INTER eff, float start, float end, bool scl, float fin)
		{
			if (name.StartsWith('&'))
			{
				string key = name.Substring(1);
				if (this.playingVoiceVal.ContainsKey(key))
				{
					this.playingVoiceVal[key] = end;
				}
				return;
			}
			Variable.Prm prm;
			this.GetPrm(name, out prm);
			if (!this.VarMap.ContainsKey(name))
			{
				Variable.VarInfo varInfo = new Variable.VarInfo();
				varInfo.type = eff;
				varInfo.frame_start = this.dwFrame;
				varInfo.frame_end = this.dwFrame + (uint)frame;
				varInfo.scale = 1f;
				varInfo.speed = prm.speed;
				varInfo.prmscale = prm.prmscale;
				varInfo.prmscale_first = scl;
				varInfo.end = false;
				varInfo.end_reserve = false;
				varInfo.skip = false;
				varInfo.p.Add(start);
				varInfo.p.Add(end);
				varInfo.utf8 = name;
				varInfo.fin = fin;
				this.VarMap.Add(name, varInfo);
			}
			else
			{
				Variable.VarInfo existing = this.VarMap[name];
				existing.type = eff;
				existing.frame_start = this.dwFrame;
				existing.frame_end = this.dwFrame + (uint)frame;
				existing.scale = 1f;
				existing.speed = prm.speed;
				existing.prmscale = prm.prmscale;
				existing.prmscale_first = scl;
				existing.end = false;
				existing.end_reserve = false;
				existing.skip = false;
				existing.p.Clear();
				existing.p.Add(start);
				existing.p.Add(end);
				existing.fin = fin;
				existing.utf8 = name;
			}
			this.bUpdate = true;
		}

		/// <summary>
		/// Like the two-point form, but the points are the whole list and scale is the segment
		/// count, so three points give 2; an '&amp;' name takes the last value.
		/// </summary>
		public void Set(string name, int frame, Chain.INTER eff, List<float> prm, bool scl, float fin)
		{
			if (name.StartsWith('&'))
			{
				string key = name.Substring(1);
				if (this.playingVoiceVal.ContainsKey(key))
				{
					this.playingVoiceVal[key] = prm[prm.Count - 1];
				}
				return;
			}
			Variable.Prm prmInfo;
			this.GetPrm(name, out prmInfo);
			if (!this.VarMap.ContainsKey(name))
			{
				Variable.VarInfo varInfo = new Variable.VarInfo();
				varInfo.type = eff;
				varInfo.frame_start = this.dwFrame;
				varInfo.frame_end = this.dwFrame + (uint)frame;
				varInfo.scale = prm.Count - 1;
				varInfo.speed = prmInfo.speed;
				varInfo.prmscale = prmInfo.prmscale;
				varInfo.prmscale_first = scl;
				varInfo.end = false;
				varInfo.end_reserve = false;
				varInfo.skip = false;
				varInfo.p.InsertRange(0, prm);
				varInfo.utf8 = name;
				varInfo.fin = fin;
				this.VarMap.Add(name, varInfo);
			}
			else
			{
				Variable.VarInfo existing = this.VarMap[name];
				existing.type = eff;
				existing.frame_start = this.dwFrame;
				existing.frame_end = this.dwFrame + (uint)frame;
				existing.scale = prm.Count - 1;
				existing.speed = prmInfo.speed;
				existing.prmscale = prmInfo.prmscale;
				existing.prmscale_first = scl;
				existing.end = false;
				existing.end_reserve = false;
				existing.skip = false;
				existing.p.Clear();
				existing.p.InsertRange(0, prm);
				existing.fin = fin;
				existing.utf8 = name;
			}
			this.bUpdate = true;
		}

		/// <summary>
		/// Drops only the running transition; the PrmList state stays.
		/// </summary>
		public void Erase(string name)
		{
			if (this.VarMap.ContainsKey(name))
			{
				this.VarMap.Remove(name);
			}
		}

		public int GetCount()
		{
			return this.VarMap.Count;
		}

		public void Decode(bool force_fix)
		{
			// The three steps run in this order because each overwrites the ps list the previous
			// one produced: copy raw points, apply prmscale, then apply shifts.
			if (this.bUpdate)
			{
				this.UpdatePS();
				this.UpdatePrmScale();
				this.UpdateShift();
				this.bUpdate = false;
			}
			// Remap pushes stored pos plus shift for every variable first, so variables without a
			// running transition are also kept on the player.
			this.Remap();
			foreach (string name in this.VarMap.Keys)
			{
				float p = 0f;
				Variable.VarInfo varInfo = this.VarMap[name];
				if (this.bEff)
				{
					if (varInfo.skip | force_fix)
					{
						p = varInfo.fin * varInfo.prmscale;
						varInfo.end = true;
					}
					else
					{
						switch (varInfo.type)
						{
						case Chain.INTER.FIX:
							p = varInfo.fin * varInfo.prmscale;
							varInfo.end = true;
							break;
						case Chain.INTER.LINEAR:
							// Curve methods report finishing through end_reserve, not end; the
							// removal loop copies it into end, so a finished transition is
							// evaluated once more and writes its final value on two consecutive
							// Decodes before removal.
							p = this.GetValue_Linear(varInfo.frame_start, varInfo.frame_end, varInfo.scale, varInfo.ps, varInfo.speed, out varInfo.end_reserve, varInfo.fin * varInfo.prmscale);
							break;
						case Chain.INTER.SIN_FS:
							p = this.GetValue_SinFS(varInfo.frame_start, varInfo.frame_end, varInfo.scale, varInfo.ps, varInfo.speed, out varInfo.end_reserve, varInfo.fin * varInfo.prmscale);
							break;
						case Chain.INTER.SIN_SF:
							p = this.GetValue_SinSF(varInfo.frame_start, varInfo.frame_end, varInfo.scale, varInfo.ps, varInfo.speed, out varInfo.end_reserve, varInfo.fin * varInfo.prmscale);
							break;
						case Chain.INTER.SIN_SS:
							p = this.GetValue_SinSS(varInfo.frame_start, varInfo.frame_end, varInfo.scale, varInfo.ps, varInfo.speed, out varInfo.end_reserve, varInfo.fin * varInfo.prmscale);
							break;
						// FADE never sets end here, so such an entry keeps writing its final value
						// until skipped, forced, erased or cleared.
						case Chain.INTER.FADE:
							p = varInfo.fin * varInfo.prmscale;
							break;
						}
					}
				}
				else
				{
					// With effects off, each transition jumps to its final value and VarMap is
					// cleared below.
					p = varInfo.fin * varInfo.prmscale;
				}
				if (this.lpPlayer != null)
				{
					this.lpPlayer.SetVariable(varInfo.utf8, this.GetVal(varInfo.utf8, p), 0f, 0f);
				}
				if (this.PrmList.ContainsKey(name))
				{
					// Stores the value without the shift so Remap can add it back: shift 0.2 and
					// value 1.0 store pos 0.8, and Remap later writes 0.8 + 0.2.
					this.PrmList[name].pos = p - this.PrmList[name].shift;
				}
				else
				{
					// A transition for an unregistered name creates its Prm here, with pos set to
					// the value just written.
					Variable.Prm prm = new Variable.Prm();
					prm.speed = 1f;
					prm.prmscale = 1f;
					prm.pos = p;
					prm.shift = 0f;
					prm.mark = false;
					prm.update = false;
					prm.shift_type = Chain.INTER.FIX;
					prm.shift_frame = 0;
					this.PrmList.Add(name, prm);
				}
			}
			if (this.bEff)
			{
				bool removed;
				// Removing inside a foreach would break the enumerator, so each removal restarts
				// the scan; entries seen earlier just get end reassigned from end_reserve again,
				// which changes nothing.
				do
				{
					removed = false;
					foreach (string key in this.VarMap.Keys)
					{
						if (this.VarMap[key].end)
						{
							this.VarMap.Remove(key);
							removed = true;
							break;
						}
						this.VarMap[key].end = this.VarMap[key].end_reserve;
					}
				}
				while (removed);
				return;
			}
			this.VarMap.Clear();
		}

		public void EnableEff(bool enable)
		{
			this.bEff = enable;
		}

		public bool IsEnableEff()
		{
			return this.bEff;
		}

		public bool IsEff()
		{
			return this.VarMap.Count > 0;
		}

		/// <summary>
		/// Speed multiplies the normalised progress in GetFramePos, so 2 finishes in half the
		/// frames.
		/// </summary>
		public void SetFrameSpeed(string var, float speed)
		{
			if (this.PrmList.ContainsKey(var))
			{
				this.PrmList[var].speed = speed;
			}
			if (this.VarMap.ContainsKey(var))
			{
				this.VarMap[var].speed = speed;
			}
		}

		public void SetFrameSpeed(float speed)
		{
			foreach (string key in this.PrmList.Keys)
			{
				this.PrmList[key].speed = speed;
			}
			foreach (string varKey in this.VarMap.Keys)
			{
				this.VarMap[varKey].speed = speed;
			}
		}

		/// <summary>
		/// bUpdate rises only when a value actually changes, sparing a rebuild; UpdatePrmScale
		/// later copies the PrmList value over the VarMap one.
		/// </summary>
		public void ResetPrmScale()
		{
			foreach (string key in this.PrmList.Keys)
			{
				if (this.PrmList[key].prmscale != 1f)
				{
					this.PrmList[key].prmscale = 1f;
					this.bUpdate = true;
				}
			}
			foreach (string varKey in this.VarMap.Keys)
			{
				if (this.VarMap[varKey].prmscale != 1f)
				{
					this.VarMap[varKey].prmscale = 1f;
					this.bUpdate = true;
				}
			}
		}

		public void SetPrmScale(string var, float scale)
		{
			if (this.PrmList.ContainsKey(var) && this.PrmList[var].prmscale != scale)
			{
				this.PrmList[var].prmscale = scale;
				this.bUpdate = true;
			}
			if (this.VarMap.ContainsKey(var) && this.VarMap[var].prmscale != scale)
			{
				this.VarMap[var].prmscale = scale;
				this.bUpdate = true;
			}
		}

		public void SetPrmScale(float scale)
		{
			foreach (string key in this.PrmList.Keys)
			{
				if (this.PrmList[key].prmscale != scale)
				{
					this.PrmList[key].prmscale = scale;
					this.bUpdate = true;
				}
			}
			foreach (string varKey in this.VarMap.Keys)
			{
				if (this.VarMap[varKey].prmscale != scale)
				{
					this.VarMap[varKey].prmscale = scale;
					this.bUpdate = true;
				}
			}
		}

		/// <summary>
		/// Only registered names take a shift. The next Decode folds it into a running transition
		/// or starts a new one toward pos + shift over frame frames with the given curve.
		/// </summary>
		public void ApendShift(string name, float shift, Chain.INTER inter, int frame)
		{
			if (this.PrmList.ContainsKey(name))
			{
				Variable.Prm prm = this.PrmList[name];
				prm.shift = shift;
				prm.mark = false;
				prm.update = true;
				prm.shift_type = inter;
				prm.shift_frame = frame;
				this.bUpdate = true;
			}
		}

		/// <summary>
		/// Every nonzero shift returns to 0 through a linear 20-frame transition.
		/// </summary>
		public void ResetShift()
		{
			foreach (string key in this.PrmList.Keys)
			{
				Variable.Prm prm = this.PrmList[key];
				if (prm.shift != 0f)
				{
					prm.shift = 0f;
					prm.mark = false;
					prm.update = true;
					prm.shift_type = Chain.INTER.LINEAR;
					prm.shift_frame = 20;
					this.bUpdate = true;
				}
			}
		}

		/// <summary>
		/// The next Decode jumps each running transition to its final value and ends it.
		/// </summary>
		public void SkipEffect()
		{
			foreach (string key in this.VarMap.Keys)
			{
				this.VarMap[key].skip = true;
			}
		}

		/// <summary>
		/// For a registered name whose player value differs, pos becomes p and the update flag
		/// makes UpdateShift add a FIX transition, which Decode resolves at once to (pos + shift)
		/// times prmscale. An unregistered name gets new Prm state only when p differs from the
		/// player's current value, 0 without a player.
		/// </summary>
		public void SetVariable(string var, float p)
		{
			float current = 0f;
			if (this.lpPlayer != null)
			{
				current = this.lpPlayer.GetVariable(var);
			}
			if (this.PrmList.ContainsKey(var))
			{
				float playerValue = 0f;
				if (this.lpPlayer != null)
				{
					playerValue = this.lpPlayer.GetVariable(var);
				}
				if (playerValue != p)
				{
					Variable.Prm prm = this.PrmList[var];
					prm.pos = p;
					prm.shift_type = Chain.INTER.FIX;
					prm.shift_frame = 0;
					prm.update = true;
					this.bUpdate = true;
					return;
				}
			}
			else if (current != p)
			{
				Variable.Prm newPrm = new Variable.Prm();
				newPrm.speed = 1f;
				newPrm.prmscale = 1f;
				newPrm.pos = p;
				newPrm.shift = 0f;
				newPrm.mark = false;
				newPrm.update = true;
				newPrm.shift_type = Chain.INTER.FIX;
				newPrm.shift_frame = 0;
				this.PrmList.Add(var, newPrm);
				this.bUpdate = true;
			}
		}

		/// <summary>
		/// Returns the stored base value without its shift when registered, otherwise the player's
		/// own value.
		/// </summary>
		public float GetVariable(string var)
		{
			if (this.PrmList.ContainsKey(var))
			{
				return this.PrmList[var].pos;
			}
			return this.lpPlayer.GetVariable(var);
		}

		/// <summary>
		/// Writes straight to the player after any voice override, leaving PrmList and VarMap
		/// untouched.
		/// </summary>
		public void SetVariableNR(string var, float p)
		{
			p = this.GetVal(var, p);
			if (this.lpPlayer != null)
			{
				this.lpPlayer.SetVariable(var, p, 0f, 0f);
			}
		}

		public float GetVariableNR(string var)
		{
			return this.lpPlayer.GetVariable(var);
		}

		/// <summary>
		/// Writes pos + shift only where the player's value differs; the value written still passes
		/// through the voice override.
		/// </summary>
		public void Remap()
		{
			if (this.lpPlayer != null)
			{
				foreach (KeyValuePair<string, Variable.Prm> keyValuePair in this.PrmList)
				{
					float variable = this.lpPlayer.GetVariable(keyValuePair.Key);
					if (variable != keyValuePair.Value.pos + keyValuePair.Value.shift)
					{
						float val = this.GetVal(keyValuePair.Key, keyValuePair.Value.pos + keyValuePair.Value.shift);
						this.lpPlayer.SetVariable(keyValuePair.Key, val, 0f, 0f);
					}
				}
			}
		}

		/// <summary>
		/// Writes every variable to the given player without comparing, bringing that player in
		/// line with this state.
		/// </summary>
		public void Remap(EmotePlayer player)
		{
			if (player != null)
			{
				foreach (KeyValuePair<string, Variable.Prm> keyValuePair in this.PrmList)
				{
					float val = this.GetVal(keyValuePair.Key, keyValuePair.Value.pos + keyValuePair.Value.shift);
					player.SetVariable(keyValuePair.Key, val, 0f, 0f);
				}
			}
		}

		/// <summary>
		/// Appends one entry per PrmList variable without clearing arr; the value comes from the
		/// player when attached, else from the stored pos.
		/// </summary>
		public void GetVariableArray(List<Variable.VAR> arr)
		{
			foreach (KeyValuePair<string, Variable.Prm> keyValuePair in this.PrmList)
			{
				Variable.VAR var = new Variable.VAR();
				var.var = keyValuePair.Key;
				if (this.lpPlayer != null)
				{
					var.p = this.lpPlayer.GetVariable(keyValuePair.Key);
				}
				else
				{
					var.p = keyValuePair.Value.pos;
				}
				arr.Add(var);
			}
		}

		/// <summary>
		/// Clones Prm state and overrides but not running transitions; assigning playingVoice runs
		/// its setter, which pushes values to this instance's player.
		/// </summary>
		public void Copy(Variable src)
		{
			this.PrmList.Clear();
			foreach (KeyValuePair<string, Variable.Prm> keyValuePair in src.PrmList)
			{
				this.PrmList.Add(keyValuePair.Key, keyValuePair.Value.Clone());
			}
			this.playingVoiceVal.Clear();
			foreach (KeyValuePair<string, float> voicePair in src.playingVoiceVal)
			{
				this.playingVoiceVal.Add(voicePair.Key, voicePair.Value);
			}
			this.playingVoice = src.playingVoice;
		}

		/// <summary>
		/// Progress 0..1 through the frame span, scaled by speed and clamped: fs 100, fe 120,
		/// current 110, speed 1 give 0.5. A zero-length span returns 1 and a current frame at or
		/// before fs returns 0.
		/// </summary>
		private float GetFramePos(uint fs, uint fe, float speed)
		{
			int length = (int)(fe - fs);
			int elapsed = (int)(this.dwFrame - fs);
			if (length <= 0)
			{
				return 1f;
			}
			if (elapsed <= 0)
			{
				return 0f;
			}
			float pos = (float)elapsed / length * speed;
			if (pos < 0f)
			{
				pos = 0f;
			}
			if (pos > 1f)
			{
				pos = 1f;
			}
			return pos;
		}

		/// <summary>
		/// pos * scale picks a segment and the fraction within it: points [0, 1, 0.5], scale 2 and
		/// progress 0.75 give 1.5, segment 1, rate 0.5, value 0.75. At progress 1 the index reaches
		/// the last point, so fin is returned with end set; zero or one point ends at once.
		/// </summary>
		private float GetValue_Linear(uint fs, uint fe, float scale, List<float> prm, float speed, out bool end, float fin)
		{
			end = true;
			if (prm.Count == 0)
			{
				return 0f;
			}
			if (prm.Count == 1)
			{
				return prm[0];
			}
			end = false;
			float pos = this.GetFramePos(fs, fe, speed) * scale;
			int index = (int)Mathf.Floor(pos);
			if (prm.Count <= index + 1)
			{
				end = true;
				return fin;
			}
			float rate = pos - index;
			return (prm[index + 1] - prm[index]) * rate + prm[index];
		}

		/// <summary>
		/// Same segment lookup as GetValue_Linear; the fraction follows sin(rate·π/2), fast first
		/// and slow at the end, so rate 0.5 covers about 71% of the segment.
		/// </summary>
		private float GetValue_SinFS(uint fs, uint fe, float scale, List<float> prm, float speed, out bool end, float fin)
		{
			end = true;
			if (prm.Count == 0)
			{
				return 0f;
			}
			if (prm.Count == 1)
			{
				return prm[0];
			}
			end = false;
			float pos = this.GetFramePos(fs, fe, speed) * scale;
			int index = (int)Mathf.Floor(pos);
			if (prm.Count <= index + 1)
			{
				end = true;
				return fin;
			}
			float rate = pos - index;
			float diff = prm[index + 1] - prm[index];
			float curve = Mathf.Sin(rate * Mathf.PI * 0.5f);
			return diff * curve + prm[index];
		}

		/// <summary>
		/// Uses 1 - cos(rate·π/2), slow first and fast at the end; rate 0.5 covers about 29%.
		/// </summary>
		private float GetValue_SinSF(uint fs, uint fe, float scale, List<float> prm, float speed, out bool end, float fin)
		{
			end = true;
			if (prm.Count == 0)
			{
				return 0f;
			}
			if (prm.Count == 1)
			{
				return prm[0];
			}
			end = false;
			float pos = this.GetFramePos(fs, fe, speed) * scale;
			int index = (int)Mathf.Floor(pos);
			if (prm.Count <= index + 1)
			{
				end = true;
				return fin;
			}
			float rate = pos - index;
			float diff = prm[index + 1] - prm[index];
			float curve = 1f - Mathf.Cos(rate * Mathf.PI * 0.5f);
			return diff * curve + prm[index];
		}

		/// <summary>
		/// Uses (1 - cos(rate·π))/2, slow at both ends; rate 0.25 covers about 15% and rate 0.5
		/// exactly half.
		/// </summary>
		private float GetValue_SinSS(uint fs, uint fe, float scale, List<float> prm, float speed, out bool end, float fin)
		{
			end = true;
			if (prm.Count == 0)
			{
				return 0f;
			}
			if (prm.Count == 1)
			{
				return prm[0];
			}
			end = false;
			float pos = this.GetFramePos(fs, fe, speed) * scale;
			int index = (int)Mathf.Floor(pos);
			if (prm.Count <= index + 1)
			{
				end = true;
				return fin;
			}
			float rate = pos - index;
			float diff = prm[index + 1] - prm[index];
			float curve = 1f - (Mathf.Cos(rate * Mathf.PI) * 0.5f + 0.5f);
			return diff * curve + prm[index];
		}

		/// <summary>
		/// ps is rebuilt only for transitions whose name has a PrmList entry; others keep their
		/// current ps.
		/// </summary>
		private void UpdatePS()
		{
			foreach (KeyValuePair<string, Variable.Prm> keyValuePair in this.PrmList)
			{
				if (this.VarMap.ContainsKey(keyValuePair.Key))
				{
					Variable.VarInfo varInfo = this.VarMap[keyValuePair.Key];
					varInfo.ps.Clear();
					varInfo.ps.InsertRange(0, varInfo.p);
				}
			}
		}

		/// <summary>
		/// Point 0 keeps its raw value unless prmscale_first: p [0.2, 1.0] with scale 0.5 gives ps
		/// [0.2, 0.5].
		/// </summary>
		private void UpdatePrmScale()
		{
			foreach (KeyValuePair<string, Variable.Prm> keyValuePair in this.PrmList)
			{
				if (this.VarMap.ContainsKey(keyValuePair.Key))
				{
					Variable.VarInfo varInfo = this.VarMap[keyValuePair.Key];
					varInfo.prmscale = keyValuePair.Value.prmscale;
					for (int i = 0; i < varInfo.ps.Count; i++)
					{
						if (varInfo.prmscale_first || i != 0)
						{
							varInfo.ps[i] = varInfo.p[i] * varInfo.prmscale;
						}
					}
				}
			}
		}

		private void UpdateShift()
		{
			foreach (KeyValuePair<string, Variable.Prm> keyValuePair in this.PrmList)
			{
				if (this.VarMap.ContainsKey(keyValuePair.Key))
				{
					Variable.VarInfo varInfo = this.VarMap[keyValuePair.Key];
					if (varInfo.ps.Count > 0 && this.PrmList.ContainsKey(keyValuePair.Key))
					{
						Variable.Prm prm = this.PrmList[keyValuePair.Key];
						// A running transition absorbs the pending shift into its last point and its
						// final value, and mark stops a second shift entry from being added below.
						prm.pos = varInfo.p[varInfo.p.Count - 1];
						varInfo.ps[varInfo.ps.Count - 1] = (varInfo.p[varInfo.p.Count - 1] + prm.shift) * varInfo.prmscale;
						varInfo.fin = prm.pos + prm.shift;
						prm.mark = true;
					}
				}
			}
			// A flagged variable with no running transition gets one from the player's current
			// value to pos + shift, with p ending at pos and ps at pos + shift. Both flags clear
			// for the next rebuild.
			foreach (KeyValuePair<string, Variable.Prm> entry in this.PrmList)
			{
				if (entry.Value.update)
				{
					if (!entry.Value.mark)
					{
						Variable.VarInfo shiftInfo = new Variable.VarInfo();
						shiftInfo.type = entry.Value.shift_type;
						shiftInfo.frame_start = this.dwFrame;
						shiftInfo.frame_end = this.dwFrame + (uint)entry.Value.shift_frame;
						shiftInfo.scale = 1f;
						shiftInfo.speed = entry.Value.speed;
						shiftInfo.prmscale = entry.Value.prmscale;
						shiftInfo.prmscale_first = false;
						shiftInfo.end = false;
						shiftInfo.end_reserve = false;
						shiftInfo.skip = false;
						shiftInfo.fin = entry.Value.pos + entry.Value.shift;
						shiftInfo.utf8 = entry.Key;
						float startValue = 0f;
						if (this.lpPlayer != null)
						{
							startValue = this.lpPlayer.GetVariable(shiftInfo.utf8);
						}
						shiftInfo.p.Add(startValue);
						shiftInfo.p.Add(entry.Value.pos);
						shiftInfo.ps.Add(startValue);
						shiftInfo.ps.Add(entry.Value.pos + entry.Value.shift);
						this.VarMap.Add(entry.Key, shiftInfo);
					}
					entry.Value.update = false;
				}
				entry.Value.mark = false;
			}
		}

		/// <summary>
		/// Speed and scale default to 1 for names without PrmList state.
		/// </summary>
		private void GetPrm(string name, out Variable.Prm prm)
		{
			prm = new Variable.Prm();
			prm.speed = 1f;
			prm.prmscale = 1f;
			if (this.PrmList.ContainsKey(name))
			{
				prm.speed = this.PrmList[name].speed;
				prm.prmscale = this.PrmList[name].prmscale;
			}
		}

		/// <summary>
		/// Override values replace v only while playingVoice is true.
		/// </summary>
		private float GetVal(string name, float v)
		{
			if (this.playingVoiceVal.ContainsKey(name) && this.playingVoice)
			{
				v = this.playingVoiceVal[name];
			}
			return v;
		}

		private EmotePlayer lpPlayer;

		private uint dwFrame;

		private bool bEff;

		private bool bUpdate;

		private bool _playingVoice;

		/// <summary>
		/// Running transitions keyed by variable name, at most one per name.
		/// </summary>
		private Dictionary<string, Variable.VarInfo> VarMap = new Dictionary<string, Variable.VarInfo>();

		private Dictionary<string, Variable.Prm> PrmList = new Dictionary<string, Variable.Prm>();

		/// <summary>
		/// Voice override values keyed by name without the leading '&amp;'.
		/// </summary>
		private Dictionary<string, float> playingVoiceVal = new Dictionary<string, float>();

		private class VarInfo
		{
			public VarInfo()
			{
			}

			public string utf8;

			/// <summary>
			/// Segment count the progress spreads over, one less than the point count.
			/// </summary>
			public float scale;

			public float speed;

			public float prmscale;

			public bool prmscale_first;

			public uint frame_start;

			public uint frame_end;

			public Chain.INTER type;

			public bool end;

			/// <summary>
			/// Finish flag from the curve method, copied into end after each Decode.
			/// </summary>
			public bool end_reserve;

			public bool skip;

			/// <summary>
			/// Final value before prmscale, used when the transition ends or is skipped.
			/// </summary>
			public float fin;

			public bool exec;

			public List<float> p = new List<float>();

			/// <summary>
			/// Points after prmscale and shift, read by the curve methods; p keeps the raw points.
			/// </summary>
			public List<float> ps = new List<float>();
		}

		private class Prm
		{
			public Variable.Prm Clone()
			{
				return new Variable.Prm
				{
					speed = this.speed,
					prmscale = this.prmscale,
					pos = this.pos,
					shift = this.shift,
					mark = this.mark,
					update = this.update,
					shift_type = this.shift_type,
					shift_frame = this.shift_frame
				};
			}

			public float speed;

			public float prmscale;

			/// <summary>
			/// Base value without shift; the player gets pos + shift.
			/// </summary>
			public float pos;

			public float shift;

			public bool mark;

			/// <summary>
			/// Makes the next UpdateShift apply pos and shift.
			/// </summary>
			public bool update;

			public Chain.INTER shift_type;

			public int shift_frame;
		}

		public class VAR
		{
			public VAR()
			{
			}

			public string var;

			public float p;
		}
	}
}
