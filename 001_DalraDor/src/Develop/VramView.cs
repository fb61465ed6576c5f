/*
 * Creates a debugging orthographic camera that frames the current VRAM area from SystemData, and
 * destroys it on Close; Flip toggles between the two states. Open closes any earlier camera first,
 * so each view holds at most one camera object. The finalizer also calls Close.
 */
using UnityEngine;

namespace DalraDor.Develop
{
    public class VramView
    {
        private GameObject cameraObject;
        private Camera vramCamera;

        public VramView()
        {
        }

        ~VramView()
        {
            Close();
        }

        public void Open()
        {
            Close();

            var currentVram = SystemData.Instance.CurrentVram;
            if (currentVram != null)
            {
                cameraObject = new GameObject("VramViewCamera");
                vramCamera = cameraObject.AddComponent<Camera>();
                Vector3 position = new Vector3(
                    SystemData.Instance.VramBasePosition.x, 
                    SystemData.Instance.VramBasePosition.y, -10f);
                // The base position is treated as the top-left corner, so the camera moves right
                // and down by half the size. For example, a 1024x512 VRAM at base (0,0) puts the
                // camera at (512, -256, -10), with orthographic size 256 and aspect 2.
                position.x += currentVram.VramSize.x / 2;
                position.y -= currentVram.VramSize.y / 2;
                cameraObject.transform.position = position;

                vramCamera.orthographic = true;
                vramCamera.orthographicSize = currentVram.VramSize.y / 2;
                vramCamera.aspect = (float)currentVram.VramSize.x / currentVram.VramSize.y;
                vramCamera.backgroundColor = Color.black;
                vramCamera.clearFlags = CameraClearFlags.SolidColor;
                vramCamera.nearClipPlane = 1f;
                vramCamera.farClipPlane = 1000f;
                // A depth of 10 makes this camera draw after cameras with lower depth, and the
                // full-viewport rect puts it over their output.
                vramCamera.depth = 10f;
                vramCamera.rect = new Rect(0, 0, 1f, 1f);
            }
        }

        public void Close()
        {
            if (cameraObject != null)
            {
                UnityEngine.Object.Destroy(cameraObject);
                // Clearing the reference lets Flip and later Close calls see the view as closed.
                cameraObject = null;
            }
        }

        public void Flip()
        {
            if (cameraObject != null)
            {
                Close();
            }
            else
            {
                Open();
            }
        }
    }
}
