/*
 * Drives one animated character through an EmotePlayer component: it loads motion files into the
 * player, keeps the current file list, character, motion and per-channel dif and body selections,
 * and turns changes to them into fades, chained variable transitions or instant fixes. SetDifInfo
 * has to come first, since most setters return early while lpDifInfo is null. The setters compare
 * the new selections channel by channel with vDif and vBody and ask each channel's Chain how to
 * move. The resulting targets go into the shared Variable, and VarManage, inertia, spline and
 * waiting all work on it. UpdateVars decodes that Variable and the blink and lip animators each
 * frame, and Update pushes position, scale and visibility to the player. One-frame flags such as
 * bFadeFlag, bExistMot and bSkip are set by the setters and cleared by Update(frame), so callers
 * must read them before that call.
 */
using DalraDor;
using DalraDor.Config;
using DalraDor.Emote;
using DalraDor.FileUtility;

using System;
using System.Collections.Generic;
using System.IO;
using Emote.Core;
using UnityEngine;

namespace DalraDor.Emote
{
/// <summary>
/// Owns at most one EmotePlayer and its GameObject at a time. LoadObject creates them, and Clear or
/// ReleaseObj destroys them.
/// </summary>
public class Character
{
	/// <summary>
	/// Read by ChangeColor. MONO and SEPIA turn grayscale on with the half or sepia vertex tone.
	/// NORM and NP both fall to the default branch, which uses grayscale 0.
	/// </summary>
	public enum COLORMODE
	{
		COLOR_NORM = 0,
		COLOR_MONO,
		COLOR_SEPIA,
		COLOR_NP
	}

	/// <summary>
	/// File names given to SetFile. LoadObject loads every entry it can, but only the first
	/// successful one reaches the player.
	/// </summary>
	private List<string> sBaseName = new();
	private EmotePlayer lpPlayer;
	private MotObject lpObject;
	private string sCharaName;
	private string   sMotName;
	private string   sMotDifName;
	private bool			bPlayInterruptMotion;
	private string		sInterruptMotion;
	/// <summary>
	/// Current selection per dif channel, indexed by channel. Entries of "$" or null read as empty
	/// through GetDifCh.
	/// </summary>
	private List<string> vDif = new();

	/// <summary>
	/// Current selection per body channel. An incoming "@" keeps the value already stored here (see
	/// MergeBodyDif).
	/// </summary>
	private List<string> vBody = new();
	private Variable lpVariable;
	private DifInfo lpDifInfo;
	private DifInfo lpBodyInfo;
	/// <summary>
	/// When set and playLinkCharacter is true, UpdateVars copies this character's variables instead
	/// of decoding its own.
	/// </summary>
	private Character linkCharacter;
	/// <summary>
	/// Pending cross-fade request. SetFile, SetCharacter, SetDif, SetBodyDif and ForceFade set it,
	/// and Update(frame) clears it.
	/// </summary>
	private bool     bFadeFlag;
	private int      dwFadeFrame;
	private int      dwDefFadeFrame;
	private bool     bExistMot;
	private float    fOrgPosX;
	private float    fOrgPosY;
	private float    fOrgScaleX;
	private float    fOrgScaleY;
	private float    fPosX;
	private float    fPosY;
	private float    fScaleX;
	private float    fScaleY;
	private float    fRot;
	private bool     bDisp;
	private float    fHG3PosX;
	private float    fHG3PosY;
	private int      nHG3BaseAtt;
	private float    fBackupPosX;
	private float    fBackupPosY;
	private float    fBackupScaleX;
	private float    fBackupScaleY;
	private float    fBackupRot;
	private VarInertia lpIner;
	private VarSpline  lpSpline;
	private VarWaiting lpWaiting;
	private bool	 bFixFramerate;
	private float	 fFrameCounter;
	private bool	 bEnableEff;
	private bool     bForceUpdate;
	private bool     bUpdateSurface;
	private int      dwToneR;
	private int      dwToneG;
	private int      dwToneB;
	/// <summary>
	/// Alpha written to the player's mainColor. While it is 0, the setters do not raise bFadeFlag
	/// and GetFadeFlag returns false.
	/// </summary>
	private float colorAlpha;

	private COLORMODE ColorMode;
	private EmoteConfig.ChSetting lpChConf;

	private List<Anm> vBlink = new();
	private List<Anm> vLip = new();
	private bool bPlayBlink;
	private bool bPlayLip;
	private bool bEnableLip;
	private bool bConfigBlink;
	private bool bConfigLip;

	/// <summary>
	/// Rect.zero means no clipping. Any other value switches UpdateEmote to its offset placement.
	/// </summary>
	private Rect clipRect = Rect.zero;
	private VarManage lpVarManage;
	private bool	 bReset;
	private bool	 bSkip;
	private bool	 bSetPos;

	private UInt32	dwDrawFrame;
	private UInt32	dwDrawFrameBefore;
	private bool bRelease;
	private int dwWidth;
	private int dwHeight;
	private bool bStop;
	/// <summary>
	/// Saved by UpdateVars so that the parameterless overload and SetDif can decode again at the
	/// same frame numbers.
	/// </summary>
	private UInt32 lastDrawFrame;

	private UInt32 lastLipFrame;

	private int attachSoundID;

	/// <summary>
	/// SetDif turns this off for one decode. PlayLinkAnimation sets it.
	/// </summary>
	private bool playLinkCharacter = true;

	/// <summary>
	/// Copied from the config in the constructor. Later config updates only touch keys already
	/// present here.
	/// </summary>
	private Dictionary<string, int> InertiaLevel = new Dictionary<string, int>();
	private Dictionary<string, bool> InertiaEnable = new Dictionary<string, bool>();

	private Color currentTone = new Color(1f,1f,1f, 1f);
	/// <summary>
	/// Vertex color used in sepia mode. Mono and the default mode use halfTone.
	/// </summary>
	private Color sepiaTone = new Color(0.565f, 0.5f, 0.435f, 1f);
	private Color halfTone = new Color(0.5f, 0.5f, 0.5f, 1f);

	public GameObject playerObject { get; private set; }

/// <summary>
/// The Variable is created first because VarManage wraps it, and inertia, spline and waiting all
/// share that one VarManage. deffade sets both the current and the default fade length.
/// </summary>
public Character(int deffade, InerSpline spline, int w, int h)
	{
		lpPlayer = null;
		lpObject = null;

		lpVariable = new Variable(null);
		lpVarManage = new VarManage(lpVariable);
		lpIner = new VarInertia(lpVarManage);
		lpSpline = new VarSpline(lpVarManage, spline, lpIner);
		lpWaiting = new VarWaiting(lpVarManage);
		lpDifInfo = null;
		lpBodyInfo = null;

		bFadeFlag = false;
		dwFadeFrame = deffade;
		dwDefFadeFrame = deffade;
		bExistMot = false;
		fOrgPosX = 0.0f;
		fOrgPosY = 0.0f;
		fOrgScaleX = 1.0f;
		fOrgScaleY = 1.0f;
		fPosX = 0.0f;
		fPosY = 0.0f;
		fScaleX = 1.0f;
		fScaleY = 1.0f;
		fRot = 0.0f;

		fHG3PosX = 0;
		fHG3PosY = 0;
		nHG3BaseAtt = 0;

		bFixFramerate = false;
		fFrameCounter = 0.0f;

		bEnableEff = true;
		bForceUpdate = false;
		bUpdateSurface = false;
		lpChConf = null;

		bPlayBlink = true;
		bPlayLip = true;
		bEnableLip = true;
		bConfigBlink = true;
		bConfigLip = true;
		bReset = false;
		bSkip  = false;
		bSetPos = false;

		dwDrawFrameBefore = dwDrawFrame = 0;
		bRelease = false;
		dwWidth  = w;
		dwHeight = h;
		bStop = false;

		colorAlpha = 0;
		dwToneR = dwToneG = dwToneB = 100;
		ColorMode = COLORMODE.COLOR_NORM;

		// Copies the global maps, so their keys fix which inertia labels this character follows.
		InertiaLevel = new Dictionary<string, int>(EmoteConfig.Instance.GetInertiaLevelMap());
		InertiaEnable = new Dictionary<string, bool>(EmoteConfig.Instance.GetInertiaEnableMap());

		// lpChConf is still null and no blink animators exist yet, so this only enables effects on
		// the Variable and inertia and applies the inertia levels.
		ApplyConfig();
	}
	/// <summary>
	/// Releases the animators and destroys the player component. Unlike Clear, it does not call
	/// UnloadData and leaves playerObject alone.
	/// </summary>
	~Character()
	{
		ClearBlink();
		ClearLip();
		linkCharacter = null;
		if( lpPlayer!=null )
		{
			UnityEngine.Object.Destroy( lpPlayer );
		}
		lpPlayer = null;
		ClearBlink();
	}
	/// <summary>
	/// ClearBlink and ClearLip run before linkCharacter is cleared, so a linked character's
	/// animators are dropped without being reset. UnloadData runs before the component is
	/// destroyed.
	/// </summary>
	public void Clear()
	{
		ClearBlink();
		ClearLip();
		linkCharacter = null;
		if( lpPlayer!=null )
		{
			lpPlayer.UnloadData();
			UnityEngine.Object.Destroy( lpPlayer );
		}
		lpPlayer = null;

		if (playerObject != null)
		{
			UnityEngine.Object.Destroy(playerObject);
        }
		playerObject = null;
	}
	/// <summary>
	/// True once LoadObject has loaded at least one file.
	/// </summary>
	public bool IsLoadModel() { if( lpObject!=null ) { return true; } return false; }
	/// <summary>
	/// Predicts whether switching to these values would fade, without storing them. An empty dif
	/// list is filled in place with the defaults, which changes the caller's list.
	/// </summary>
	public bool CheckFade( string file, string ch, string mot, List<string> dif )
	{
		string v;
		string s;
		string a;
		int    i;

		if( lpDifInfo==null ) { return false; }
		if( bRelease  ) { return false; }
		if( bSkip     ) { return false; }
		if( bEnableEff==false ) { return false; }

		// A fade already pending answers at once.
		if( bFadeFlag ) { return true; }

		// An identical request never fades. Both lists have the same count here, so comparing up
		// to dif.Count covers every channel.
		if( IsEqualBaseName(file) && sCharaName==ch && sMotName==mot && dif.Count==vDif.Count )
		{
			bool same = true;
			for( i=0 ; i<dif.Count ; i++ )
			{
				GetDifCh(vDif, i, out s);
				GetDifCh(dif, i, out a);
				if( s!=a ) { same=false; break; }
			}
			if( same ) { return false; }
		}

		v = "";
		if( sBaseName.Count>0 ) { v = sBaseName[0]; }
		// The file compare here ignores case, but IsEqualBaseName above does not. A name that
		// differs only in case passes both tests and falls through to the channel checks.
		if( v.ToLower()!=file.ToLower() && sBaseName.Count!=0 && file.Length!=0 )
		{
			return true;
		}
		if( (sCharaName!=ch) && sBaseName.Count!=0 && ch.Length!=0 ) { return true; }
		if( (sMotName!=mot) && sBaseName.Count!=0 && mot.Length!=0 ) { return true; }
		if( dif.Count==0 ) { lpDifInfo.GetDefaultDif(dif); }

		int n = Mathf.Max( dif.Count, vDif.Count );
		// A channel that appears or disappears fades. Otherwise that channel's Chain decides. For
		// example, vDif ["1","2"] and dif ["1","3"] ask chain 1 for the step from "2" to "3", and
		// FADE returns true.
		for( i=0 ; i<n ; i++ )
		{
			GetDifCh(vDif, i, out s);
			GetDifCh(dif, i, out a);
			if( s!=a )
			{
				if( s.Length==0 ) { return true; }
				if( a.Length==0 ) { return true; }

				Chain inf = lpDifInfo.GetChain(i);
				if( inf!=null )
				{
					Chain.INTER inter;
					int    upd;
					List<string> pass = new();
					inf.GetChain(s,a, out inter,out upd,pass);
					if( inter==Chain.INTER.FADE ) { return true; }
				}
			}
		}
		return false;
	}
	public bool IsFade(out int frame)
	{
		if( bFadeFlag )
		{
			frame = dwFadeFrame;
			return true;
		}
		frame = 0;
		return false;
	}
	/// <summary>
	/// Does nothing when the list equals the current one entry for entry. On a change it reloads
	/// the model and resets every selection to defaults.
	/// </summary>
	public bool SetFile(List<string> name)
	{
		if( lpDifInfo==null ) { return false; }

		if( IsEqualBaseName(name)==false )
		{
			lpIner.Clear();
			lpVariable.ClearVoiceVal();

			// Copies the old names before sBaseName is replaced. They decide the first-load case
			// and the inertia group check below.
			List<string> bef = new List<string>(sBaseName);
			lpChConf = null;
			if (name.Count != 0)
            {
				lpChConf = EmoteConfig.Instance.SearchChSetting(name[0]);
            }

			// Only swapping one loaded file for another fades. A first load does not.
			if( sBaseName.Count!=0 && name.Count!=0 && bEnableEff )
			{
				bFadeFlag = true;
			}
			// sBaseName now refers to the caller's list object itself, so the Clear on failure
			// empties that list too.
			sBaseName = name;

			if( !LoadObject(true) )
			{
				sBaseName.Clear();
				return false;
			}

			// On a first load, alpha starts at 0 and no fade is kept, so nothing shows until
			// SetColor supplies an alpha.
			if( bef.Count==0 && name.Count!=0 )
			{
				colorAlpha = 0;
				bFadeFlag = false;
			}

			ResetDif();
			lpVarManage.Reset();

			// Cleared so that the next SetCharacter call always counts as a change.
			sCharaName = "";

			SetInertiaInfo();
			if( bef.Count!=0 && name.Count!=0 )
			{
				CheckDifInertia(bef[0], name[0]);
			}
			// vBody was just refilled with defaults by ResetDif. Passing it with force true
			// re-applies every body channel, because s and a are equal for each one.
			SetBodyDif(vBody, false, true);
			bReset = true;
			// bStop keeps SetCharacter from reloading the file until PlayMotion clears it.
			bStop  = true;

		}
		return true;
	}
	/// <summary>
	/// A new character name while a motion is running reloads the same files. Otherwise only the
	/// name and the motion are reset.
	/// </summary>
	public bool SetCharacter(string ch, bool reset)
	{
		if( lpDifInfo==null ) { return false; }

		if( sCharaName != ch )
		{
			if( sBaseName.Count!=0 && ch.Length!=0 && bEnableEff && colorAlpha!=0 )
			{
				bFadeFlag = true;
			}
			sCharaName = ch;
			if( !bStop )
			{
				List<string> bef = new List<string>(sBaseName);
				string ch2 = sCharaName;
				// Emptying sBaseName makes SetFile see a new list. SetFile then treats the load as
				// a first load, so it sets colorAlpha to 0 and clears the fade flag set just
				// above. SetFile also clears sCharaName, which ch2 restores.
				sBaseName.Clear();
				SetFile(bef);
				sCharaName = ch2;
			}
			// Cleared so that the next PlayMotion applies even with the same name.
			sMotName = "";
			bReset = true;
			Debug.Log("E-mote SetCharacter : "+ch);
		}
		else if (reset==true)
		{
			sMotName = "";
			bReset   = true;
		}
		return true;
	}
	/// <summary>
	/// Acts only when the name changes, and sMotName is stored even with no player. No timeline
	/// starts here; RemakeObj later passes sMotName to PlayTimeline.
	/// </summary>
	public bool PlayMotion(string mot)
	{
		if( lpDifInfo==null ) { return false; }

		if( sMotName != mot )
		{
			sMotName = mot;

			if( lpPlayer!=null )
			{
				if( lpDifInfo!=null )
				{
					string name;
					float val;
					bool f;
					int  i=0;
					// GetDefVal is indexed until it returns false, and each default value goes
					// straight into the Variable.
					while( lpDifInfo.GetDefVal(i, out name,out val,out f) )
					{
						lpVariable.SetVariable( name, val );
						i++;
					}
				}
				// This ignores clipRect. UpdateEmote recomputes coord with the clip offset on the
				// next Update.
				lpPlayer.coord = new Vector2(fOrgPosX + fPosX, fOrgPosY + fPosY);
				lpPlayer.rot = fRot;

				ClearBlink();
				CreateBlink();

				linkCharacter = null;

				ClearLip();
				CreateLip();

				// The player object stays inactive from load until a motion is first played here,
				// or until RemakeObj runs.
				playerObject.SetActive( true );

				bForceUpdate = true;
				bStop = false;
				Debug.Log("E-mote PlayMotion : "+sMotName);
			}
		}
		return true;
	}
	/// <summary>
	/// Starts or stops a secondary timeline by the requested name. Starting one stops the one that
	/// was started before it.
	/// </summary>
	public bool PlayDifMotion(string mot, bool play)
	{
		if( lpDifInfo==null ) { return false; }
		if( lpPlayer==null ) { return false; }

		// Only the two state changes act: stopping a timeline that is playing, or starting one
		// that is not. A repeated request does nothing.
		bool play_ok = lpPlayer.IsTimelinePlaying(mot);

		if( !play && play_ok )
		{
			lpPlayer.StopTimeline(mot);
		}
		else if (play && !play_ok)
		{
			// Only one dif timeline name is remembered. After play=false stops it, sMotDifName
			// still holds that name, so the next start calls StopTimeline on it again.
			if (!string.IsNullOrEmpty(sMotDifName))
            {
				lpPlayer.StopTimeline(sMotDifName);
			}
			sMotDifName = mot;
			lpPlayer.PlayTimeline(mot, 2);
			bForceUpdate = true;
		}
		return true;
	}
	/// <summary>
	/// Only one interrupt timeline is tracked. Starting a new one stops the previous one first.
	/// Nothing happens while there is no player.
	/// </summary>
	public void PlayInterruptMotion(string motname)
	{
		if( lpPlayer!=null )
		{
			if (string.IsNullOrEmpty(sInterruptMotion) == false)
            {
				lpPlayer.StopTimeline(sInterruptMotion);
            }
			lpPlayer.PlayTimeline(motname, 1);
			bPlayInterruptMotion = true;
			sInterruptMotion = motname;
		}
	}
	/// <summary>
	/// Returns a copy, so the caller cannot change sBaseName through it.
	/// </summary>
	public void GetFile(out List<string> name) { name=new List<string>(sBaseName); }
	public void GetCharacter(out string ch) { ch=sCharaName; }
	public void GetMotionName(out string mot) { mot=sMotName; }

	/// <summary>
	/// Returns every dif and body channel to its default. It registers all variables the infos
	/// list, fixes each channel's default set straight away, and rebuilds blink and lip for the new
	/// channel count.
	/// </summary>
	public void ResetDif()
	{
		vDif.Clear();
		vBody.Clear();
		if( lpVariable!=null ) { lpVariable.Reset(); }

		if( lpDifInfo!=null )
		{
			if(lpVariable!=null)
			{
				lpDifInfo.InitEnumVar();
				string varName;
				while( lpDifInfo.EnumVar(out varName) )
				{
					lpVariable.Regist( varName );
				}
			}

			lpDifInfo.GetDefaultDif( vDif );
		
			// SetFixVariable with no old set writes each variable of the default set at frame 0 as
			// a fixed value.
			for( int ch=0 ; ch<vDif.Count ; ch++ )
			{
				GetDifCh( vDif, ch, out string n);
				List<DifVarSet> set = lpDifInfo.GetSet( ch, n );
				SetFixVariable( null, set );
			}
		}

		if( lpBodyInfo!=null )
		{
			if( lpVariable!=null )
			{
				lpBodyInfo.InitEnumVar();
				string varName;
				while( lpBodyInfo.EnumVar(out varName) )
				{
					lpVariable.Regist(varName);
				}
			}

			lpBodyInfo.GetDefaultDif( vBody );
			for( int ch=0 ; ch<vBody.Count ; ch++ )
			{
				GetDifCh( vBody, ch, out string n);
				List<DifVarSet> set = lpBodyInfo.GetSet(ch, n);
				SetFixVariable(null, set);
			}
		}

		// Any fade length left over from a previous chain step goes back to the default.
		dwFadeFrame = dwDefFadeFrame;
		ClearBlink();
		CreateBlink();

		ClearLip();
		CreateLip();

		linkCharacter = null;

		ApplyConfig();

		bForceUpdate = true;
		bReset = true;
	}
	/// <summary>
	/// Applies a new dif selection in three passes: the first finds fades and motions, the second
	/// writes variable transitions and shifts, and the third hands the lip channel to one animator.
	/// bReset is set first, so every channel counts as changed in both loops.
	/// </summary>
	public void SetDif(List<string> dif, bool eff)
	{
		if( lpDifInfo==null ) { return; }
		int i;

		bReset = true;

		if( bReset==false && bForceUpdate==false )
		{
			int n = Mathf.Max( dif.Count, vDif.Count );
			bool  same = true;
			for( i=0 ; i<n ; i++ )
			{
				GetDifCh( vDif, i, out string s);
				GetDifCh( dif, i, out string a );

				if( s.Length==0 )
				{
					if( a=="0" ) { continue; }
					else { same = false; break; }
				}
				else if( a.Length==0 )
				{
					if( s=="0" ) { continue; }
					else { same = false; break; }
				}
				else if( s!=a )
				{
					same = false;
					break;
				}
			}
			if( same ) { return; }
		}

		List<string> def = new List<string>();
		lpDifInfo.GetDefaultDif(def);
		// Pads the caller's list in place with defaults. For example, default ["0","1","0"] and
		// dif ["2"] give ["2","1","0"].
		if (dif.Count<def.Count)
        {
			for( int j=dif.Count ; j<def.Count ; j++ )
            {
				dif.Add(def[j]);
            }
        }

		if( lpVariable!=null )
		{
			// The shift list is rebuilt from scratch and refilled per channel in the second loop.
			lpVariable.ResetShift();
		}

		int all = Mathf.Max(dif.Count, vDif.Count);

		//情報のチェック
		for( i=0 ; i<all ; i++ )
		{
			GetDifCh( vDif, i, out string s);

			GetDifCh( dif, i, out string a);
			if( bReset || s!=a )
			{
				// A channel with no old or no new selection cannot chain, so it uses the default
				// fade length. The flag is raised only while alpha is nonzero, but the length is
				// set anyway.
				if( (s==null||s.Length==0) || (a==null||a.Length==0) )
				{
					if( (bEnableEff) )
					{
						if( colorAlpha!=0 )
                        {
							bFadeFlag = true;
                        }
						dwFadeFrame = dwDefFadeFrame;
					}
				}
				else
				{
					Chain inf = lpDifInfo.GetChain(i);
					if( inf!=null )
					{
						List<string> pass = new List<string>();
						inf.GetChain(s,a, out Chain.INTER inter,out int upd, pass);

						if( inter!=Chain.INTER.NOMOVE )
						{
							if( inter==Chain.INTER.FADE )
							{
								if( bEnableEff )
                                {
									if (colorAlpha != 0)
									{
										bFadeFlag = true;
									}
									// A FADE step carries its own length in upd. Any other moving
									// step other than FIX marks that a motion exists this frame.
									dwFadeFrame = upd;
								}
							}
							else
							{
								if( inter!=Chain.INTER.FIX && bEnableEff==true )
								{
									bExistMot = true;
								}
							}
						}
					}
				}
			}
		}
		
		//更新情報のセット
		bool samech = false;
		for( i=0 ; i<all ; i++ )
		{
			GetDifCh( vDif, i, out string s);
			GetDifCh( dif, i, out string a);
			if( bReset || s!=a )
			{
				List<DifVarSet> from = null;
				List<DifVarSet> to   = null;
				// A new channel snaps to its target set. A removed channel snaps to its "0" set,
				// because SetFixVariable with only an old set writes that set's values.
				if( s==null || s.Length==0 )
				{
					to = lpDifInfo.GetSet(i, a); SetFixVariable(from, to);
					samech = true;
				}
				else if( a==null || a.Length==0 )
				{
					s = "0";
					from = lpDifInfo.GetSet(i, s); SetFixVariable(from, to);
					samech = true;
				}
				else
				{
					Chain inf = lpDifInfo.GetChain(i);
					if( inf!=null )
					{
						List<string> pass = new List<string>();
						inf.GetChain(s,a, out Chain.INTER inter,out int upd,pass);

						if( inter!=Chain.INTER.NOMOVE )
						{
							// During a fade, or with effects off, the chain is applied as FIX so
							// values jump and the fade covers the change.
							if( bFadeFlag==true || eff==false || bEnableEff==false )
							{
								inter = Chain.INTER.FIX;
							}
							SetChainVariable( i, inter,upd,pass, lpDifInfo );
							samech = true;
						}
					}
				}
			}
			if( lpVariable!=null )
			{
				// GetShift is indexed by j for channel i and selection a until it returns false.
				// Each hit is added to the Variable's shift list.
				for( int j=0 ; lpDifInfo.GetShift(j, i,a, out string var, out float val, out Chain.INTER inter, out int frame); j++ )
				{
					lpVariable.ApendShift( var, val, inter, frame );
				}
			}
			if( i<vBlink.Count )
			{
				if( vBlink[i]!=null )
				{
					vBlink[i].SetBlinkDif( dif[i] );
				}
			}
		}

		//リップは優先度上、後ろ優先
		if( all>0 )
		{
			int to=-1;
			for( i=all-1 ; i>=0 ; i-- )
			{
				if( i>=vLip.Count ) { continue; }
				if( vLip[i]==null ) { continue; }
				if( vLip[i].SetLipDif(dif[i]) )
				{
					to = i;break;
				}
			}
			if( to!=-1 )
			{
				for( i=0 ; i<vLip.Count ; i++ )
				{
					if( i==to ) { continue; }
					if( vLip[i]==null ) { continue; }
					vLip[i].StopLip();
					vLip[i].SetLipDif("no_dif");
				}
			}
		}

		// Any channel that changed its variable set stops every blink and lip so they restart from
		// the new values.
		if( samech )
		{
			for( i=0 ; i<vBlink.Count ; i++ )
			{
				if( vBlink[i]!=null )
				{
					vBlink[i].StopBlink();
				}
			}
			for( i=0 ; i<vLip.Count ; i++ )
			{
				if( vLip[i]!=null )
				{
					vLip[i].StopLip();
				}
			}
		}

		// Copies the contents, so the caller keeps ownership of dif.
		vDif.Clear();
		vDif.AddRange(dif);

		UpdateEmote();
		// The link is switched off for this one decode so the character's own new values are
		// computed even while it mirrors another character. The flag is then put back. The decode
		// does not force the end, so the changes move along their chains.
		bool swap = playLinkCharacter;
		playLinkCharacter = false;
		UpdateVars(lastDrawFrame, lastLipFrame, false);
		playLinkCharacter = swap;
		// Forces the next surface update, and bReset goes back to false for the next call.
		bForceUpdate = true;
		bReset = false;
	}

	/// <summary>
	/// The body version of SetDif. force re-applies channels that did not change. It does not touch
	/// blink or lip and has no "0" fallback. With no body info it only merges the list.
	/// </summary>
	public void SetBodyDif(List<string> dif, bool eff, bool force = false)
	{
		if( lpBodyInfo==null ) { MergeBodyDif(dif); return; }

		// An empty list is filled in place with the body defaults.
		if( dif.Count==0 ) { lpBodyInfo.GetDefaultDif(dif); }

		int n = Mathf.Max( dif.Count, vBody.Count );
		int i;
		for( i=0 ; i<n ; i++ )
		{
			GetDifCh( vBody, i, out string s);
			GetDifCh( dif, i, out string a);
			if( s!=a ||  force == true)
			{
				Chain inf = lpBodyInfo.GetChain(i);
				if( inf!=null )
				{
					List<string> pass = new List<string>();
					inf.GetChain(s,a, out Chain.INTER inter,out int upd, pass);
					if( inter!=Chain.INTER.NOMOVE )
					{
						if( inter==Chain.INTER.FADE )
						{
							if (bEnableEff)
							{
								if (colorAlpha != 0)
								{
									bFadeFlag = true;
								}
								dwFadeFrame = upd;
							}
						}
						else
						{
							if( inter!=Chain.INTER.FIX && bEnableEff==true ) { bExistMot=true; }
						}
					}
				}
			}
		}

		for( i=0 ; i<n ; i++ )
		{
			GetDifCh( vBody, i, out string s);
			GetDifCh( dif, i, out string a);
			if( s!=a ||  force == true)
			{
				List<DifVarSet> from = null;
				List<DifVarSet> to = null;

				if( s.Length==0 )
				{
					to = lpBodyInfo.GetSet( i, a ); 
					SetFixVariable( from, to );
				}
				else if( a.Length==0 )
				{
					// A removed body channel writes the values of its old set.
					from = lpBodyInfo.GetSet( i, s ); 
					SetFixVariable( from, to );
				}
				else
				{
					Chain inf = lpBodyInfo.GetChain( i );
					if( inf!=null )
					{
						List<string> pass = new List<string>();
						inf.GetChain( s, a, out Chain.INTER inter, out int upd, pass );
						if( inter!=Chain.INTER.NOMOVE )
						{
							if( bFadeFlag==true || eff==false || bEnableEff==false )
							{
								inter = Chain.INTER.FIX;
							}
							SetChainVariable( i, inter,upd,pass, lpBodyInfo );
						}
					}
				}
			}
		}
		// Stores the selection only after the transitions have been worked out from the old vBody.
		MergeBodyDif( dif );
		bForceUpdate = true;
	}
	/// <summary>
	/// Builds the new vBody position by position. "@" keeps the stored value, or uses "1" when that
	/// is empty. For example, vBody ["2","3"] and dif ["@","5","@"] give ["2","5","1"].
	/// </summary>
	private void MergeBodyDif( List<string> dif )
	{
		int n = Mathf.Max( dif.Count, vBody.Count);
		List<string> after = new List<string>();
		for( int i=0 ; i<n ; i++ )
		{
			GetDifCh( vBody, i, out string v);
			GetDifCh( dif, i, out string str );
			if( str != "@" )
			{
				after.Add(str);
			}
			else
			{
				if( !string.IsNullOrEmpty(v) )
				{
					after.Add(v);
				}
				else
				{
					after.Add("1");
				}
			}
		}
		vBody.Clear();
		vBody.AddRange(after);
	}

	/// <summary>
	/// Decodes again at the last frames and forces every variable to its end value.
	/// </summary>
	public void UpdateVars()
	{
		UpdateVars(lastDrawFrame,lastLipFrame, true);
	}
	/// <summary>
	/// Order matters. Inertia settings come first, then VarManage reset, Variable decode, waiting,
	/// inertia (using the offset position), spline and VarManage update, and finally the blink and
	/// lip animators, which read the decoded values.
	/// </summary>
	public void UpdateVars(UInt32 frame, UInt32 lipframe, bool force_fix)
	{

		lastDrawFrame = frame;
		lastLipFrame = lipframe;
		// A linked character takes the other character's values and skips all its own animation
		// this frame, blink and lip included.
		if( linkCharacter!=null && playLinkCharacter)
		{
			lpVariable.Copy( linkCharacter.lpVariable );
			lpVariable.Remap();
			return;
		}
		if( lpIner!=null )
		{
			if (EmoteConfig.Instance.GetUpdateInertiaLevel() == true)
			{
				foreach (KeyValuePair<string, int> level in EmoteConfig.Instance.GetInertiaLevelMap())
				{
					if (this.InertiaLevel.ContainsKey(level.Key))
					{
						// Config levels are percentages, so 50 becomes a force of 0.5.
						float inertiaForce = level.Value * 0.01f;
						lpIner.UpdateInertiaLevel(level.Key, inertiaForce);
						this.InertiaLevel[level.Key] = level.Value;
					}
				}
			}
			if (EmoteConfig.Instance.GetUpdateInertiaEnable() == true)
			{
				foreach (KeyValuePair<string, bool> enable in EmoteConfig.Instance.GetInertiaEnableMap())
				{
					if (this.InertiaEnable.ContainsKey(enable.Key))
					{
						lpIner.UpdateInertiaEnable(enable.Key, enable.Value);
						this.InertiaEnable[enable.Key] = enable.Value;
					}
				}
			}
		}
		if( lpVariable!=null )
		{
			if( lpVarManage!=null ) { lpVarManage.Reset(); }
			lpVariable.SetFrame( frame );
			lpVariable.Decode( force_fix );
			if( lpWaiting!=null ) { lpWaiting.Decode(frame); }
			if( lpIner!=null )
			{
				// Until SetPos has run with a player present, inertia decodes with its effect off,
				// then returns to bEnableEff.
				if( bSetPos==false ) { lpIner.EnableEff( false ); }
				lpIner.Decode( frame, fPosX, fPosY );
				if( bSetPos==false ) { lpIner.EnableEff( bEnableEff ); }
			}
			if( lpSpline!=null )
			{
				// With no character config the spline is never decoded.
				if( lpChConf!=null && lpChConf.motion==true && lpChConf.eff.iner==true )
				{
					lpSpline.Decode(frame);
				}
			}
			if( lpVarManage!=null ) { lpVarManage.Update(); }
		}

		if( bConfigBlink==true )
		{
			for( int i=0 ; i<vBlink.Count ; i++ )
			{
				if( vBlink[i]!=null )
				{
					vBlink[i].Decode( frame );
				}
			}
		}
		if( bConfigLip==true )
		{
			for( int i=0 ; i<vLip.Count ; i++ )
			{
				if( vLip[i]!=null )
				{
					vLip[i].Decode( lipframe );
				}
			}
		}
	}
	/// <summary>
	/// Forces an update at the current frame and keeps bFadeFlag, which Update(frame) would
	/// otherwise clear.
	/// </summary>
	public void Update()
	{
		bForceUpdate = true;
		var bf = bFadeFlag;
		Update( dwDrawFrame );
		bFadeFlag = bf;
	}
	public void Update(UInt32 frame)
	{
		// On the first call, the previous frame becomes frame-1. For example, 10 gives 9. A first
		// frame of 1 leaves it at 0, so the next call also counts as first.
		if( dwDrawFrameBefore==0 )
		{
			dwDrawFrame = frame;
			dwDrawFrameBefore = frame-1;
		}
		else
		{
			dwDrawFrameBefore = dwDrawFrame;
			dwDrawFrame = frame;
		}

		if( lpPlayer!=null )
		{
			UpdateEmote();
		}
		// These flags last one frame. GetFadeFlag and IsExistMot must be read before this call.
		bFadeFlag = false;
		bExistMot = false;
		bSkip = false;
	}
	public void WaitUpdate()
	{
	}
	public EmotePlayer GetRenderer() { return lpPlayer; }
	public void ResetDevice() { }
	public Variable GetVariable() { return lpVariable; }
	/// <summary>
	/// Must run before SetFile and the other setters. It reads the origin position and scale and
	/// registers every dif and body variable. Waiting info comes from the body.
	/// </summary>
	public void SetDifInfo(DifInfo di, DifInfo body)
	{
		lpDifInfo = di;

		lpBodyInfo = body;

		if( lpDifInfo!=null )
		{
			lpDifInfo.GetPosition(out int x, out int y );
			fOrgPosX = x; fOrgPosY = y;
			lpDifInfo.GetScale(out fOrgScaleX, out fOrgScaleY);

			if( lpVariable!=null )
			{
				lpVariable.ClearVoiceVal();
				lpDifInfo.InitEnumVar();
				string name;
				while( lpDifInfo.EnumVar(out name )==true )
				{
					lpVariable.Regist(name);
				}
			}
		}
		if( lpBodyInfo!=null )
		{
			if( lpVariable!=null )
			{
				lpBodyInfo.InitEnumVar();
				string name;
				while( lpBodyInfo.EnumVar(out name) == true )
				{
					lpVariable.Regist(name);
				}
			}
			if( lpWaiting!=null )
			{
				lpWaiting.SetWaitingInfo( body.GetWaitingInfo() );
			}
		}
	}
	/// <summary>
	/// frame always receives a value. The result is true only with a pending fade, no skip, effects
	/// on, a config that allows dif motion, an enabled Variable effect and a nonzero alpha.
	/// </summary>
	public  bool GetFadeFlag(out int frame)
	{
		frame = 0;
		if( bSkip ) { return false; }
		if( bEnableEff==false ) { return false; }
		if( lpChConf!=null )
		{
			if( lpChConf.motion==false || lpChConf.eff.dif==false )
			{
				return false;
			}
		}
		frame = dwFadeFrame;
		bool flag = bFadeFlag;
		if( lpVariable!=null && lpVariable.IsEnableEff()==false ) { flag = false; }
		if( colorAlpha == 0 ) { flag = false; }
		return flag;
	}
	/// <summary>
	/// Sets the flag without the alpha or effect checks. GetFadeFlag still applies those checks
	/// when it is read.
	/// </summary>
	public void ForceFade(int frame)
	{
		dwFadeFrame = frame;
		bFadeFlag = true;
	}

	/// <summary>
	/// bSetPos only turns on once a player exists. UpdateVars reads it to let inertia react to
	/// movement.
	/// </summary>
	public void SetPos(float x, float y)
	{
		if (fPosX != x || fPosY != y)
        {
			UnityEngine.Debug.Log(string.Format("SetPos {0} {1}", x, y));
        }

		fPosX = x;
		fPosY = y;
		bForceUpdate = true;
		if (lpPlayer != null)
		{
			bSetPos = true;
		}
	}
	public void SetScale(float x, float y) { fScaleX=x; fScaleY=y; bForceUpdate=true; }
	public void SetRot(float r) { fRot=r; bForceUpdate=true; }
	public void SetDisp(bool disp)
	{
		bDisp = disp;

		bForceUpdate = true;
	}
	public void GetPos(out float x, out float y) { x=fPosX; y=fPosY; }
	public void GetScale(out float x, out float y) { x=fScaleX; y=fScaleY; }
	public float GetRot() { return fRot; }

	/// <summary>
	/// The character config can only narrow enable=true. false turns everything off. bEnableEff
	/// keeps the requested value, not the narrowed one.
	/// </summary>
	public void EnableEff(bool enable)
	{
		bool flag_dif = enable;
		bool flag_iner = enable;
		if( enable==true && lpChConf!=null )
		{
			if( lpChConf.motion==false )
			{
				flag_dif = false;
				flag_iner = false;
			}
			else
			{
				flag_dif = lpChConf.eff.dif;
				flag_iner = lpChConf.eff.iner;
			}
		}
		if( lpVariable!=null ) { lpVariable.EnableEff(flag_dif); }
		if( lpIner!=null )
		{
			lpIner.EnableEff( flag_iner );
			if( flag_iner==false )
			{
				lpIner.Reset();
			}
		}
		ResetBlink();
		ResetVoice();
		bEnableEff = enable;
	}
	public bool IsEnableEff() { return bEnableEff; }
	/// <summary>
	/// Jumps running effects to their end, and bSkip suppresses fade answers until Update clears
	/// it.
	/// </summary>
	public void SkipEff()
	{
		if( lpVariable!=null )
		{
			lpVariable.SkipEffect();
			lpVariable.Decode( false );
		}
		bSkip = true;
	}
	public void UpdateInertiaInfo() {
		ResetInertiaInfo();
	}
	public void SetFixFramerate(bool f) { bFixFramerate = f; }
	public void MoveFrame(float m) { fFrameCounter += m; }
	/// <summary>
	/// Returns the point (0,0) when no dif info is set.
	/// </summary>
	public DifInfo.AttPt GetAttribute(int no)
	{
		DifInfo.AttPt att = new DifInfo.AttPt();
		att.x = 0; att.y = 0;
		if( lpDifInfo!=null )
		{
			att = lpDifInfo.GetAttribute(no);
		}
		return att;
	}
	/// <summary>
	/// True after UpdateEmote or any setter that forced an update, until the caller calls
	/// ClearUpdateSurface after drawing.
	/// </summary>
	public bool IsUpdateSurface()
	{
		return bForceUpdate || bUpdateSurface;
	}
	public void ClearUpdateSurface()
	{
		bUpdateSurface = false;
		bForceUpdate = false;
		if( lpVarManage!=null )
		{
			lpVarManage.ClearUpdate();
		}
		for( int i=0 ; i<vBlink.Count ; i++ )
		{
			if( vBlink[i] != null )
			{
				vBlink[i].IsUpdate(true);
			}
		}
	}

	public void ChangeColor(COLORMODE mode)
	{
		ColorMode = mode;
		ChangeColor(null);
	}

	/// <summary>
	/// Tone is in percent, so 100 gives 1.0 and 50 gives 0.5 on mainColor's channel.
	/// </summary>
	public void ChangeTone(int r, int g, int b)
	{
		dwToneR = r;
		dwToneG = g;
		dwToneB = b;
		ChangeColor(null);
	}

	public void PauseInertia(string var, bool pause)
	{
		if (lpIner != null)
		{
			lpIner.Pause(var,pause);
		}
	}

	public void ResetPauseInertia()
	{
		if (lpIner != null)
		{
			lpIner.ResetPause();
		}
	}

	/// <summary>
	/// Depends on the character config's eff_to_fade and is false during a skip.
	/// </summary>
	public bool IsForceFade()
	{
		if( bSkip) { return false; }
		return lpChConf!=null && bEnableEff && lpChConf.eff_to_fade;
	}
	public bool IsExistMot() { return bExistMot; }
	public void SetVoiceLevel(int lv)
	{
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				vLip[i].SetLevel(lv);
			}
		}
	}
	public void SetVoiceLevelArr(int[] lv)
	{
	}
	public void ResetVoice()
	{
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				vLip[i].ResetLip();
			}
		}
	}
	public void StopVoice()
	{
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				vLip[i].StopLip();
			}
		}
	}
	public void ResetBlink()
	{
		for( int i=0 ; i<vBlink.Count ; i++ )
		{
			if( vBlink[i]!=null )
			{
				vBlink[i].ResetBlink();
			}
		}
	}
	/// <summary>
	/// The origin, the offset and the HG3 offset added together.
	/// </summary>
	public void GetBasePos(out float x, out float y)
	{
		x = fOrgPosX + fPosX + fHG3PosX;
		y = fOrgPosY + fPosY + fHG3PosY;
	}
	/// <summary>
	/// Re-applies the stored play choice, for example after the config changed.
	/// </summary>
	public void PlayBlink()
	{
		PlayBlink(bPlayBlink);
	}
	/// <summary>
	/// bPlayBlink keeps the caller's request. The config and bConfigBlink only limit what the
	/// animators receive.
	/// </summary>
	public void PlayBlink(bool p)
	{
		bPlayBlink = p;
		if( lpChConf!=null )
		{
			if( lpChConf.eff.blink==false || lpChConf.motion==false )
			{
				p = false;
			}
		}
		for( int i=0 ; i<vBlink.Count ; i++ )
		{
			if( vBlink[i] != null )
			{
				vBlink[i].PlayBlink(p && bConfigBlink);
				if( p==false )
				{
					vBlink[i].ResetBlink();
				}
			}
		}
	}

	public void AttachSoundID(int id)
    {
		this.attachSoundID = id;
		for (int i = 0; i < vLip.Count; i++)
		{
			if (vLip[i] != null)
			{
				vLip[i].SetSoundID(attachSoundID);
			}
		}
	}

	/// <summary>
	/// Stopping resets lastLipFrame to 0, so a later start begins from frame 0.
	/// </summary>
	public void PlayLip(bool p)
	{
		bPlayLip = p;
		if( p==false ) { lastLipFrame = 0; }
		if( lpChConf!=null )
		{
			if( lpChConf.eff.lip==false || lpChConf.motion==false )
			{
				p = false;
			}
		}
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				vLip[i].SetSoundID(attachSoundID);
				vLip[i].PlayLip(p && bConfigLip, lastLipFrame);
				if( p==false )
				{
					vLip[i].StopLip();
					vLip[i].ResetLip();
				}
			}
		}
	}
	public void EnableLip(bool p)
	{
		bEnableLip = p;
		if( lpChConf!=null )
		{
			if( lpChConf.eff.lip==false || lpChConf.motion==false )
			{
				p = false;
			}
		}
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i]!=null )
			{
				vLip[i].EnableLip(p && bConfigLip);
				if( p==false )
				{
					vLip[i].StopLip();
					vLip[i].ResetLip();
				}
			}
		}
	}

	/// <summary>
	/// A global switch combined with each animator's own play flag. Every blink is stopped so it
	/// starts clean.
	/// </summary>
	public void ConfigBlink(bool p)
	{
		bConfigBlink = p;
		for( int i=0 ; i<vBlink.Count ; i++ )
		{
			if( vBlink[i] != null )
			{
				vBlink[i].PlayBlink( p && bPlayBlink );
				vBlink[i].StopBlink();
			}
		}
	}
	public void ConfigLip(bool p)
	{
		bConfigLip = p;
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				vLip[i].PlayLip( p && bPlayLip, 0 );
				vLip[i].StopLip();
			}
		}
	}
	public void SetLipPassTime(int t)
	{
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				vLip[i].SetLipPassTime(t);
			}
		}
	}
	/// <summary>
	/// Reports the first lip animator's time, or 0 when none exists.
	/// </summary>
	public int GetLipPassTime()
	{
		int t = 0;
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				t = vLip[i].GetLipPassTime();
				break;
			}
		}
		return t;
	}
	public void PlaySpline(string tag)
	{
		if( lpSpline!=null )
		{
			lpSpline.Play(tag);
		}
	}
	public void StopSpline()
	{
		if( lpSpline!=null )
		{
			lpSpline.Stop();
		}
	}
	
	/// <summary>
	/// Backs up the origin position and scale, not the fPos and fScale offsets. Rotation is the
	/// only live value saved.
	/// </summary>
	public void BackupPos()
	{
		fBackupPosX = fOrgPosX;
		fBackupPosY = fOrgPosY;
		fBackupScaleX = fOrgScaleX;
		fBackupScaleY = fOrgScaleY;
		fBackupRot = fRot;
	}
	public void GetBackupPos(out float px, out float py, out float sx, out float sy, out float r)
	{
		px = fBackupPosX;
		py = fBackupPosY;
		sx = fBackupScaleX;
		sy = fBackupScaleY;
		r  = fBackupRot;
	}
	/// <summary>
	/// Swaps the backup and the current origin. Calling it twice restores the starting state.
	/// </summary>
	public void FlipBackup()
	{
		float tempPx = fBackupPosX;
		float tempPy = fBackupPosY;
		float tempSx = fBackupScaleX;
		float tempSy = fBackupScaleY;
		float tempR = fBackupRot;

		fBackupPosX = fOrgPosX;
		fBackupPosY = fOrgPosY;
		fBackupScaleX = fOrgScaleX;
		fBackupScaleY = fOrgScaleY;
		fBackupRot = fRot;

		fOrgPosX = tempPx;
		fOrgPosY = tempPy;
		fOrgScaleX = tempSx;
		fOrgScaleY = tempSy;
		fRot = tempR;
	}

	public void ForceUpdate() {
		bForceUpdate = true;
	}

	/// <summary>
	/// Same narrowing as EnableEff, but it starts from the stored bEnableEff and blink flags, so
	/// calling it twice gives the same result. It also pushes the current config inertia values.
	/// </summary>
	public void ApplyConfig()
	{
		bool flag_dif = bEnableEff;
		bool flag_iner = bEnableEff;
		bool flag_blink = bPlayBlink && bConfigBlink;
		if ( lpChConf!=null )
		{
			if( lpChConf.motion==false )
			{
				flag_dif = false;
				flag_iner = false;
				flag_blink = false;
			}
			else
			{
				if( lpChConf.eff.dif==false ) { flag_dif = false; }
				if( lpChConf.eff.iner==false ) { flag_iner = false; }
				if( lpChConf.eff.blink==false ) { flag_blink = false; }
			}
		}
		if( lpVariable!=null ) { lpVariable.EnableEff(flag_dif); }
		if( lpIner!=null )
		{
			lpIner.EnableEff( flag_iner );
			if( flag_iner==false )
			{
				lpIner.Reset();
			}

			var emoteInstance = EmoteConfig.Instance;

			if (emoteInstance != null)
			{
				foreach (KeyValuePair<string, int> level in emoteInstance.GetInertiaLevelMap())
				{
					if (this.InertiaLevel.ContainsKey(level.Key))
					{
						float inertiaForce = level.Value * 0.01f;
						lpIner.UpdateInertiaLevel(level.Key, inertiaForce);
						this.InertiaLevel[level.Key] = level.Value;
					}
				}

				foreach (KeyValuePair<string, bool> enable in emoteInstance.GetInertiaEnableMap())
				{
					if (this.InertiaEnable.ContainsKey(enable.Key))
					{
						lpIner.UpdateInertiaEnable(enable.Key, enable.Value);
						this.InertiaEnable[enable.Key] = enable.Value;
					}
				}
			}
		}
		for( int i=0 ; i<vBlink.Count ; i++ )
		{
			if( vBlink[i]!=null )
			{
				vBlink[i].PlayBlink(flag_blink);
				if( flag_blink==false )
				{
					vBlink[i].ResetBlink();
				}
			}
		}
	}
	public void ResetInertia()
	{
		if( lpIner!=null )
		{
			lpIner.Reset();
		}
	}
	/// <summary>
	/// Destroys only the component. The GameObject remains for RemakeObj. bRelease makes CheckFade
	/// return false.
	/// </summary>
	public void ReleaseObj()
	{
		if( lpPlayer!=null )
		{
			UnityEngine.Object.Destroy( lpPlayer );
		}
		lpPlayer = null;
		lpVariable.SetPlayer( null );
		bRelease = true;
	}
	/// <summary>
	/// Remap in LoadObject(false) keeps the current variable values, and the stored motion name
	/// restarts at once.
	/// </summary>
	public void RemakeObj()
	{
		if( LoadObject(false)==true )
		{
			if( lpPlayer!=null )
			{
				string mot = sMotName;

				playerObject.SetActive(true);
				lpPlayer.PlayTimeline(mot, 0);

				lpVariable.SetPlayer( lpPlayer );
				lpIner.Reset();
				lpIner.Decode( 0, fPosX, fPosY );
				lpIner.ResetPause();
				for( int i=0 ; i<vBlink.Count ; i++ )
				{
					if( vBlink[i]!=null )
					{
						vBlink[i].ResetBlink();
					}
				}
				for( int i=0 ; i<vLip.Count ; i++ )
				{
					if( vLip[i]!=null )
					{
						vLip[i].ResetLip();
					}
				}

			}
			bForceUpdate = true;
		}
	}
	public DifInfo GetBodyInfo() { return lpBodyInfo; }
	public void SetWaitingTag(string tag)
	{
		if( lpWaiting!=null ) { lpWaiting.SetWaitingTag(tag); }
	}
	public void PlayWaiting(bool play)
	{
		if( lpWaiting!=null ) { lpWaiting.Play(play); }
	}

	// lpbリソースの取得
	public bool SetLPB(byte[] lpb_buff, byte[] dbt_buff)
	{
		if( lpDifInfo==null ) { return false; }

		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i]==null ) { continue; }
			vLip[i].SetLPB(lpb_buff, dbt_buff);

			Clipper clip = lpDifInfo.GetClipperInfo();
			if( clip!=null )
			{
				DifInfo.LipTable table;
				for( int t=0 ; (table=lpDifInfo.GetLipTable(i, t))!=null ; t++ )
				{
					if( vDif.Count>i && table.dif==vDif[i] )
					{
						MotLip lip = vLip[i].GetLip(table.dif);
						if( lip!=null )
						{
							Clipper.Set set = clip.Get(i+1, table.dif);
							if( set!=null )
							{
								lip.SetLevels(set.lv);
								lip.SetLatency(set.latency);
								lip.SetSmooth(set.smooth);
							}
						}
					}
				}
			}
		}
		return true;
	}
	public bool SetPLV(byte[] buff)
	{
		for( int i=0 ; i<vLip.Count ; i++ )
		{
			if( vLip[i] != null )
			{
				vLip[i].SetPlv(buff);
			}
		}
		return true;
	}

	public bool SetCSV(string buff)
	{
		for (int i = 0; i < vLip.Count; i++)
		{
			if (vLip[i] != null)
			{
				vLip[i].SetCsv(buff);
			}
		}
		return true;
	}

	/// <summary>
	/// Only the alpha of col is used. Nothing changes while no player exists.
	/// </summary>
	public void SetColor(Color col)
	{
		if (lpPlayer != null)
		{
			colorAlpha = col.a;
			ChangeColor(null);
		}
	}

	public void LinkAnimation(Character src) { linkCharacter = src; }
	public void PlayLinkAnimation(bool play)
	{
		playLinkCharacter = play;
	}

	public void SetClipRect(Rect clipRect)
    {
		this.clipRect = clipRect;
	}

	/// <summary>
	/// Loads each file and skips those that fail. With none loaded it returns false, lpObject stays
	/// null and the Variable stays unbound. reset_var decides between fresh values and remapping
	/// the current ones.
	/// </summary>
	private bool LoadObject(bool reset_var)
	{
		lpObject = null;
		if( lpVariable!=null ){ lpVariable.SetPlayer( null ); }

		List<MotObject> motList = new();
		for (int i = 0; i < sBaseName.Count; i++)
		{
			MotObject mot = new MotObject();
			if( mot.LoadFromFile( sBaseName[i] ) )
			{
				motList.Add(mot);
			}
		}
		
		if( motList.Count>0 )
		{
			byte[][] fileList = new byte[motList.Count][];

			int i;
			for (i = 0; i < motList.Count; i++)
			{
				fileList[i] = motList[i].GetBuffer();
			}

			// The GameObject and component are created once and reused on later loads.
			if (playerObject == null)
			{
				playerObject = new GameObject("Emote");
            }

			if( lpPlayer==null )
			{
				lpPlayer = playerObject.AddComponent<EmotePlayer>();
			}
			lpPlayer.mapToRenderTexture = true;
			// The render texture size is the next power of two at or above the screen size. For
			// example, 1920×1080 gives 2048×2048, and the object is scaled to match.
			Vector2 res = SystemData.Instance.ScreenResolution;
			int nw = 1,nh = 1;
			while (nw < (int)res.x) {
				nw <<= 1;
			}
			while (nh < (int)res.y) {
				nh <<= 1;
			}
			lpPlayer.texWidth = nw;
			lpPlayer.texHeight = nh;
			playerObject.transform.localScale = new Vector3(nw, nh, 1);
			lpPlayer.transformAlignment = default(EmotePlayer.TransformAlignment);
			var asset = new EmoteAsset();
			// Only the first loaded file and its textures go to the player.
			asset.rawFileImage = fileList[0];
			asset.textures = motList[0].texList;
			lpPlayer.LoadData(asset, null);
			lpObject = motList[0];

			ChangeTone(motList);
			ChangeColor(motList);

			if( lpVariable!=null )
			{
				lpVariable.SetPlayer(lpPlayer);
				if( reset_var==true )
				{
					lpVariable.Reset();
				}
				else
				{
					lpVariable.Remap();
				}
			}
			if( lpVarManage!=null && reset_var==true )
			{
				lpVarManage.Clear();
				if( lpDifInfo!=null )
				{
					string name;
					float  val;
					bool   reg;
					// Defaults flagged reg are only registered with VarManage. The others get
					// their default value.
					for( i=0 ; lpDifInfo.GetDefVal(i, out name, out val, out reg)==true ; i++ )
					{
						if( reg==true )
						{
							lpVarManage.Regist(name);
						}
						else
						{
							lpVarManage.SetDefault(name, val);
						}
					}

					List<int> no = new List<int>();
					lpDifInfo.GetDifNoArray(no);
					// Every dif channel starts from its "0" set.
					for( i=0 ; i<no.Count ; i++ )
					{
						List<DifVarSet> set = lpDifInfo.GetSet( no[i], "0" );
						SetFixVariable( null, set );
					}
				}
				if( lpBodyInfo!=null )
				{
					string name;
					float  val;
					bool   reg;
					for( i=0 ; lpBodyInfo.GetDefVal(i, out name, out val, out reg)==true ; i++ )
					{
						if( reg==true )
						{
							lpVarManage.Regist(name);
						}
						else
						{
							lpVarManage.SetDefault(name, val);
						}
					}
				}
			}
			return true;
		}
		return false;
	}

	/// <summary>
	/// Gives "" for an index out of range, a null entry or "$". For example, ["1","$"] gives "" at
	/// index 1 and at index 5.
	/// </summary>
	private void GetDifCh(List<string> arr, int n, out string _out)
	{
		_out = "";
		if( arr.Count>n )
		{
			if( arr[n]!="$" && arr[n]!=null ) { _out = arr[n]; }
		}
	}
	/// <summary>
	/// With both lists, only pairs of sets with the same count whose old names all exist in the new
	/// set are moved, from the old value to the new. With one list, its values are written as fixed
	/// values. With neither, nothing happens.
	/// </summary>
	private void SetFixVariable(List<DifVarSet> vo, List<DifVarSet> vn)
	{
		if( lpVariable==null ) { return; }
		if( vo!=null && vn!=null )
		{
			for( int i=0 ; i<vo.Count ; i++ )
			{
				for( int j=0 ; j<vn.Count ; j++ )
				{
					DifVarSet from = vo[i];
					DifVarSet to   = vn[j];

					if( from.GetCount()==to.GetCount() )
					{
						int n=0;
						string name;
						float val;
						for( ;from.Get(n, out name,out val);n++ )
						{
							if( to.IsExist(name)==false ) { break; }
						}
						if( n==from.GetCount() )
						{
							for( int k=0 ; k<from.GetCount() ; k++ )
							{
								from.Get(k, out name, out val);
								to.Get(name, out var val2);
								lpVariable.Set( name, 0, Chain.INTER.FIX, val, val2, true, val2);
							}
						}
					}
				}
			}
		}
		else if( vo==null && vn!=null )
		{
			for( int j=0 ; j<vn.Count ; j++ )
			{
				DifVarSet set = vn[j];
				for( int n=0 ; set.Get(n, out string name, out float val) ; n++ )
				{
					lpVariable.Set( name, 0, Chain.INTER.FIX, 0, val, true, val);
				}
			}
		}
		else if( vo!=null && vn==null )
		{
			for( int j=0 ; j<vo.Count ; j++ )
			{
				DifVarSet set = vo[j];
				for( int n=0 ; set.Get(n, out string name, out float val) ; n++ )
				{
					lpVariable.Set( name, 0, Chain.INTER.FIX, 0, val, true, val);
				}
			}
		}
	}
	/// <summary>
	/// pass is the list of steps that GetChain returns. Each variable named in a set of the second
	/// or later step gets a transition whose key values come from every step in order. For example,
	/// steps "0","1","2" with x at 0, 0.5 and 1 give [0, 0.5, 1] ending at 1.
	/// </summary>
	private void SetChainVariable( int dif, Chain.INTER inter, int frame, List<string> pass, DifInfo di)
	{
		if( di==null ) { return; }
		if( lpVariable==null ) { return; }

		Dictionary<string, float> miniMax = new();

		for( int i=0 ; i<pass.Count ; i++ )
		{
			List<DifVarSet> set = di.GetSet(dif, pass[i]);
			if( set!=null )
			{
				for( int j=0 ; j<set.Count ; j++ )
				{
					float start = 0;
					float check = 0;
					for( int n=0; set[j].Get(n, out string name, out start) ; n++ )
					{
						float val;
						if( start>check )
						{
							val = -1;
						}
						else if( start<check )
						{
							val =  1;
						}
						else
						{
							val =  0;
						}

						// The keys collected here decide which variables are animated. A variable
						// named only in the first step is not added.
						if( miniMax.ContainsKey(name)==false )
						{
							if( i!=0 )
							{
								miniMax.Add(name, val);
							}
						}
						else
						{
							if( miniMax[name]==0 ) { miniMax[name] = val; }
						}
						check = start;

					}
				}
			}
		}

		List<float> value = new();
		
		foreach (KeyValuePair<string, float> kvp in miniMax)
		{
			string name = kvp.Key;

			value.Clear();
			for( int i=0 ; i<pass.Count ; i++ )
			{
				List<DifVarSet> set = di.GetSet( dif, pass[i] );
				if( set!=null )
				{
					for( int j=0 ; j<set.Count ; j++ )
					{
						//値の追加
						if( set[j].Get(name, out var val) )
						{
							value.Add(val);
						}
					}
				}
			}

			if( value.Count>0 )
			{
				// The last step's value is the end value passed along with the list.
				float bef = value[value.Count-1];

				bool oldflag = true;

				// A smooth variable starts from its live value when a player exists, and oldflag
				// false tells Set that the first value is not a stored one.
				if( di.IsSmooth(name)==true )
				{
					if( lpPlayer!=null )
					{
						float v = lpVarManage.Get( name );
						value[0] = v;
						oldflag = false;
					}
				}
				else
				{
					Same s = di.GetSame();
					if( s!=null )
					{
						for( int j=0 ; j<value.Count-1 ; j++ )
						{
							float f = s.SearchValue(name, value[j], value[j+1]);
							value[j] = f;
							f = s.SearchValue(name, value[j+1], value[j]);
							value[j+1] = f;
						}
					}
					Start  m = di.GetStart();
					if( m!=null )
					{
						value[0] = m.SearchValue(name, value[0]);
					}
				}

				lpVariable.Set( name, frame, inter, value, oldflag, bef );
			}
		}
	}

	/// <summary>
	/// Registers inertia from both infos, rebuilds the dif labels for level and enable, and applies
	/// the current config values to the labels this character follows.
	/// </summary>
	private void SetInertiaInfo()
	{
		if( lpIner!=null )
		{
			if( lpDifInfo!=null )
			{
				Inertia inf = lpDifInfo.GetInertiaInfo();
				if( inf!=null )
				{
					lpIner.Regist(inf);
				}

				lpIner.ClearInertiaLabel();
				Inertia levelData = lpDifInfo.GetInertiaInfo();

				if (levelData != null)
				{
					foreach(KeyValuePair<string, List<string>> label in levelData.inerLV)
					{
						for (int j = 0; j < label.Value.Count; j++)
						{
							lpIner.RegistInertiaLabel(label.Key, label.Value[j]);
						}
					}

					foreach (KeyValuePair<string, List<string>> label in levelData.inerEnable)
					{
						for (int j = 0; j < label.Value.Count; j++)
						{
							lpIner.RegistInertiaEnable(label.Key,label.Value[j]);
						}
					}

					var emoteInstance = EmoteConfig.Instance;

					if (emoteInstance != null)
					{
						foreach (KeyValuePair<string, int> level in emoteInstance.GetInertiaLevelMap())
						{
							if (this.InertiaLevel.ContainsKey(level.Key))
							{
								float inertiaForce = level.Value * 0.01f;

								lpIner.UpdateInertiaLevel(level.Key, inertiaForce);
								this.InertiaLevel[level.Key] = level.Value;
							}
						}

						foreach (KeyValuePair<string, bool> enable in emoteInstance.GetInertiaEnableMap())
						{
							if (this.InertiaEnable.ContainsKey(enable.Key))
							{
								lpIner.UpdateInertiaEnable(enable.Key, enable.Value);
								this.InertiaEnable[enable.Key] = enable.Value;
							}
						}
					}
				}
			}
			if( lpBodyInfo!=null )
			{
				Inertia inf = lpBodyInfo.GetInertiaInfo();
				if( inf!=null )
				{
					lpIner.Regist(inf);
				}
			}
		}
	}

	/// <summary>
	/// Re-registers only the dif inertia. Body inertia and the labels are not restored.
	/// </summary>
	private void ResetInertiaInfo()
	{
		if (lpIner != null &&  lpDifInfo != null)
		{
			lpIner.Clear();

			Inertia inertiaInfo = lpDifInfo.GetInertiaInfo();

			if (inertiaInfo != null)
			{
				lpIner.Regist(inertiaInfo);
			}

		}
	}

	/// <summary>
	/// With a clip rect, coord is shifted inside the texture. For example, a 2048 texture with
	/// origin plus offset 0, clip x 100 and width 400 gives sizeW 200 and posX 100+(1024-200)=924.
	/// Only fScaleX scales the player. bDisp starts false, so it is hidden until SetDisp(true).
	/// </summary>
	private void UpdateEmote()
	{
		if( lpPlayer!=null )
		{
			if(clipRect==Rect.zero)
			{
				lpPlayer.coord = new Vector2(fOrgPosX + fPosX, fOrgPosY + fPosY);
			}
			else
			{
				float texSizeW = lpPlayer.texWidth * 0.5f;
				float texSizeH = lpPlayer.texHeight * 0.5f;

				float sizeW = fOrgPosX + fPosX+(clipRect.width * 0.5f);
				float sizeH = fOrgPosY + fPosY - clipRect.y;
				

				float posX = fOrgPosX + fPosX + clipRect.x + (texSizeW - sizeW);
				float posY = sizeH - texSizeH + clipRect.y;


				lpPlayer.coord = new Vector2(posX, posY);

				posX = -(ConfigData.Instance.SystemSetting.ScreenWidth - clipRect.width);
				posY = -ConfigData.Instance.SystemSetting.ScreenHeight;

				playerObject.transform.localPosition = new Vector3(posX, posY);
            }
			lpPlayer.scale = fOrgScaleX * fScaleX;
			lpPlayer.rot = fRot;
			lpPlayer.enabled = bDisp;

			bUpdateSurface = true;
		}
	}

	private void CreateImageList(int w, int h)
	{

	}

	private void ChangeColor(List<MotObject> arr)
	{
		if (lpPlayer != null)
		{
			// The tone percentages and the alpha make up mainColor. The mode only chooses
			// grayscale and the vertex tone.
			float R = dwToneR / 100f;
			float G = dwToneG / 100f;
			float B = dwToneB / 100f;

			currentTone.r = R;
			currentTone.g = G;
			currentTone.b = B;
			currentTone.a = colorAlpha;

			switch (ColorMode)
			{
				case COLORMODE.COLOR_MONO:
					lpPlayer.grayscale = 1;
					lpPlayer.vertexColor = halfTone;
					lpPlayer.mainColor = currentTone;
					break;
				case COLORMODE.COLOR_SEPIA:
					lpPlayer.grayscale = 1;
					lpPlayer.vertexColor = sepiaTone;
					lpPlayer.mainColor = currentTone;
					break;
				default:
					lpPlayer.grayscale = 0;
					lpPlayer.vertexColor = halfTone;
					lpPlayer.mainColor = currentTone;
					break;
			}


		}
	}

	private void ChangeTone(List<MotObject> arr)
	{
	}

	/// <summary>
	/// While linked, the animators are dropped without a reset.
	/// </summary>
	private void ClearBlink()
	{
		if( linkCharacter==null )
		{
			for( int i=0 ; i<vBlink.Count ; i++ )
			{
				if( vBlink[i]!=null ) { vBlink[i].ResetBlink(); }
			}
		}
		vBlink.Clear();
	}
	/// <summary>
	/// Adds one entry per vDif channel, null where there is no blink info, so vBlink indexes match
	/// channel indexes. Each blink takes its variable and base value from the first variable of its
	/// dif's first set.
	/// </summary>
	private void CreateBlink()
	{
		if( lpDifInfo==null ) { return; }

		for( int ch=0 ; ch<vDif.Count ; ch++ )
		{
			if( lpDifInfo.IsExistBlinkInfo(ch) )
			{
				Anm anm = new Anm(lpVariable);
				anm.PlayBlink(bPlayBlink && bConfigBlink);
				string name, var;
				float min,max;
				int speed, sMin, sMax;
				for( int i=0 ; lpDifInfo.GetBlinkInfo(ch, i, out name, out min, out max, out speed, out sMin, out sMax)==true ; i++ )
				{
					List<DifVarSet> set = lpDifInfo.GetSet( ch, name );
					if( set!=null && set.Count>0 && set[0].Get(0, out var, out float val) )
					{
						Anm.BlinkData data = new Anm.BlinkData();
						data.org = val;
						data.start = min;
						data.end   = max;
						data.speed = speed;
						data.s_min = sMin;
						data.s_max = sMax;
						anm.ApendBlink( name, var, data );
					}
				}
				vBlink.Add( anm );
			}
			else
			{
				vBlink.Add( null );
			}
		}
	}

	private void ClearLip()
	{
		if( linkCharacter==null )
		{
			for( int i=0 ; i<vLip.Count ; i++ )
			{
				if( vLip[i]!=null ) { vLip[i].ResetLip(); }
			}
		}
		vLip.Clear();
	}
	/// <summary>
	/// Same layout as CreateBlink. A lip table is used only when it has exvar text and a set with
	/// at least one variable.
	/// </summary>
	private void CreateLip()
	{
		if( lpDifInfo==null ) { return; }

		ClearLip();

		for( int ch=0 ; ch<vDif.Count ; ch++ )
		{
			if( lpDifInfo.IsExistLipInfo(ch) )
			{
				Anm anm = new Anm(lpVariable);
				anm.SetSoundID(attachSoundID);
				anm.PlayLip(bPlayLip && bConfigLip, 0);

				anm.EnableLip(bEnableLip);
				DifInfo.LipTable table;
				for( int i=0 ; (table=lpDifInfo.GetLipTable(ch, i))!=null ; i++ )
				{
					List<DifVarSet> set = lpDifInfo.GetSet(ch, table.dif);
					if( set!=null && set.Count>0 && table.exvar!=null && table.exvar.Length>0 )
					{
						if( set[0].Get(0, out string var, out float val) )
						{
							anm.ApendLip( table.dif, var, table, val, lpDifInfo.dbtRangeMin, lpDifInfo.dbtRangeMax );
						}
					}
				}
				vLip.Add( anm );
			}
			else
			{
				vLip.Add( null );
			}
		}
	}

	/// <summary>
	/// Compares names without extension and case, so "A.psb" and "a.PSB" count as the same and do
	/// nothing. A grouped pair forces the group's inertia motions.
	/// </summary>
	private void CheckDifInertia(string n1, string n2)
	{
		if( lpBodyInfo==null ) { return; }
		if( lpIner==null ) { return; }

		string name1 = Path.ChangeExtension(n1, null).ToLower();
		string name2 = Path.ChangeExtension(n2, null).ToLower();
		if( name1==name2 ) { return; }

		if( lpBodyInfo.IsGroup(name1, name2) )
		{
			List<string> names = lpBodyInfo.GetGroupInertia();
			for( int i=0 ; i<names.Count ; i++ )
			{
				lpIner.ForceInertiaMotion( names[i] );
			}
		}
	}
	/// <summary>
	/// Equal only when the count and every entry match in order and case.
	/// </summary>
	private bool IsEqualBaseName(List<string> f)
    {
		if( sBaseName.Count!=f.Count ) { return false; }
		for( int i=0 ; i<sBaseName.Count ; i++ )
		{
			if( sBaseName[i]!=f[i] ) { return false; }
		}
		return true;
	}
	/// <summary>
	/// An empty list matches a null or empty name. Otherwise only the first entry is compared.
	/// </summary>
	private bool IsEqualBaseName(string f)
	{
		if( sBaseName.Count==0 )
		{
			if( string.IsNullOrEmpty(f) ) { return true;}
			return false;
		}
		if( sBaseName[0]!=f ) { return false; }
		return true;
	}
}

} // namespace DalraDor.Emote
