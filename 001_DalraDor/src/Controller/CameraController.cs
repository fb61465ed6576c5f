/*
 * Keeps a set of cameras keyed by string in the manager taken from KeyManager, creates them from a
 * space-separated command key, and applies clear, stop, motion and display commands to one camera,
 * a list of them or all of them. Every single-key command looks the camera up first and does
 * nothing when the lookup yields null, so CommandCreate must run for a key before the other
 * commands can affect it. The Terminate methods force-stop the motions of the cameras that their
 * flags select, then update by 0 so each camera keeps its current values.
 */
using UnityEngine;
using DalraDor.Emote;

namespace DalraDor.Controller
{
    public class CameraController : SingletonClass<CameraController>
    {
	    /// <summary>
	    /// Taken from KeyManager's Instance property when the controller is constructed; every
	    /// command below reads and changes this one collection.
	    /// </summary>
	    private CameraManager	cameraManager = KeyManager<CameraManager,CsCamera>.Instance;

		private void ClearCamera(CsCamera camera)
		{
			camera.ClearStatus();
		}

	    public CameraController()
	    {
	        		
		}

		public void Initialize()
		{

		}

        private CsCamera GetCameraFromKey(string key)
        {
            return cameraManager[key];
        }


        public void TerminateOneshotMotion()
        {
	        foreach (var camera in cameraManager.Values)
	        {
		        if( !camera.IsIncludeContinuation )
		        {
					camera.TerminateMotion();		// 強制停止にして動きを一括終了
			        camera.UpdateMotion( 0 );		// 一段階更新して現在の情報で仮置き
		        }
	        }
        }

		/// <summary>
		/// Selects cameras by IsIncludeLoop rather than IsIncludeContinuation, so a camera is
		/// stopped here whatever its continuation flag is, as long as its loop flag is false.
		/// </summary>
		public void TerminateContinueMotion()
		{
			foreach (var camera in cameraManager.Values)
			{
				if( !camera.IsIncludeLoop )
				{
					camera.TerminateMotion();		// 強制停止にして動きを一括終了
					camera.UpdateMotion( 0 );		// 一段階更新して現在の情報で仮置き
				}
			}
		}

		/// <summary>
		/// Only cameras without continuation are checked, so the result is true when there are no
		/// cameras or every camera has continuation.
		/// </summary>
		public bool IsTerminateOneshotMotion()
		{
			foreach (var camera in cameraManager.Values)
			{
				if( !camera.IsIncludeContinuation )
				{
					if( !camera.IsTerminateMotion )
						return false;
				}
			}
			return true;
		}

		public bool IsIncludeContinuationMotion()
		{
			foreach (var camera in cameraManager.Values)
			{
				if( camera.IsIncludeContinuation )
				{
					return true;
				}
			}
			return false;
		}

        // ----------------------------------------------------------------------------------------           

		// キャラクター情報からデフォルトパラメータを再設定
		public void InsertDefaultParam( string key, Vector3 position)
		{
			CsCamera camera = cameraManager[ key ];

			if( camera != null )
			{
				// The int casts truncate toward zero: a position of (12.7, -3.4) inserts the
				// motion "pos", "12", "-3" at the top.
				camera.InsertTopMotion( new string[] { "pos", ((int)position.x).ToString(), ((int)position.y).ToString() } );
			}
		}

        // ----------------------------------------------------------------------------------------

		public void CommandRemoveAll()
		{
			foreach (var camera in cameraManager.Values)
			{
				cameraManager.Remove(camera);
				camera.Dispose();
			}
		}

		public void CommandRemove( string key )
		{
			var camera = cameraManager[ key ];

			if( camera != null )
			{
				cameraManager.Remove(camera);
				camera.Dispose();
			}
		}

        /// <summary>
        /// The second space-separated token selects the camera type. For example, "main 2" creates
        /// a render camera with a 1920x1080 texture and stores it under the whole string "main 2",
        /// not under "main". A key with one token, a token that is not a number, or any number
        /// other than 1 or 2 creates nothing.
        /// </summary>
        public void CommandCreate( string key )
        {
	        CsCamera camera = null;
			string[] param = key.Split(' ');

			if(param.Length < 2)
			{
				return;
			}
			int target;
			if (int.TryParse(param[1], out target)) {

				switch (target)
				{
					case 1:
						camera = new CsCamera();					// WindowRenderModeのデフォルトカメラ
						break;
					case 2:
						CsRenderCamera rc = new CsRenderCamera();	// テクスチャに描画するカメラ
						rc.CreateRenderTexture(1920, 1080);			// とりあえず大きめに作っておく
						camera = rc;
						break;
				}

				if(camera != null)
				{
					camera.InitialSetting(key);
					cameraManager[key] = camera;
				}
			}
        }

		public void CommandClearAll()
		{
			foreach (var camera in cameraManager.Values)
			{
				ClearCamera(camera);
			}
		}

		public void CommandClear( string key )
		{
			CsCamera camera = cameraManager[ key ];

			if( camera != null )
			{
				ClearCamera(camera);
			}
		}

		/// <summary>
		/// Stops the motion, updates by 0 so the camera settles on its current values, and only
		/// then drops the motion list and applies the status.
		/// </summary>
		public void CommandStop( string key )
		{
			CsCamera camera = cameraManager[ key ];

			if( camera != null )
			{
				camera.TerminateMotion();
				camera.UpdateMotion(0);
				camera.ClearMotion();
				camera.UpdateStatus();
			}
		}

		public void CommandMotion( string key, string motionParam )
		{
			CsCamera camera = cameraManager[ key ];

			if( camera != null )
			{
				camera.SetMotion( motionParam );
			}
		}

		public void CommandDisp( string key, bool isDisplay )
		{
			CsCamera camera = cameraManager[ key ];

			if( camera != null )
			{
				camera.SetStatusDisplay( isDisplay );
			}
		}

        /// <summary>
        /// Forwards each key in order; keys with no camera are skipped without error.
        /// </summary>
        public void CommandClear( string[] keys )
        {
			foreach (var key in keys)
			{
				CommandClear( key );
			}
        }

        public void CommandStop( string[] keys )
        {
			foreach (var key in keys)
			{
				CommandStop( key );
			}
        }


    }
}
