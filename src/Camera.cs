/*
 * Keeps the view and projection matrices that follow a ship in one of two modes, and rebuilds the
 * view each time Update is given the ship. Chase mode eases a stored rotation toward the ship's
 * and looks at the ship from behind. Interior mode snaps to the ship's rotation and looks straight
 * ahead. ResetCamera must run before rendering, and again after each mode change, to set the clip
 * planes and projection.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Asteroids
{
    public class Camera
    {
        public enum CameraMode
        {
            chase,
            interior
        }

        public CameraMode currentCameraMode;
        public Vector3 position;
        public Vector3 target;
        public Vector3 camUp;
        public Matrix viewMatrix;
        public Matrix projectionMatrix;

        public Vector3 shipPos;

        private Vector3 desiredPosition;
        private Vector3 desiredTarget;

        public float nearClip;
        public float farClip;

        /// <summary>
        /// Kept across updates so chase mode can ease it. Interior mode overwrites it, so a switch
        /// back to chase starts from the ship's orientation.
        /// </summary>
        public Quaternion cameraRotation;

        public void SwitchCameraMode(float aspectRatio)
        {
            // Advances to the next mode; past the last one it wraps back to chase.
            currentCameraMode++;
            if (currentCameraMode > CameraMode.interior)
            {
                currentCameraMode = CameraMode.chase;
            }
            ResetCamera(aspectRatio);
        }

        /// <summary>
        /// Near clip is 0.1 in chase and 10 in interior, far clip 20000. The position, target and
        /// view set here hold only until the next Update.
        /// </summary>
        public void ResetCamera(float aspectRatio)
        {
            desiredPosition = position;
            desiredTarget = target;
            farClip = 20000.0f;
            switch (currentCameraMode)
            {
                case CameraMode.chase:
                    nearClip = 0.1f;
                    break;
                case CameraMode.interior:
                    nearClip = 10.0f;
                    break;
            }

            position = new Vector3(0.0f, 0.0f, 50.0f);
            target = Vector3.Zero;
            viewMatrix = Matrix.Identity;
            projectionMatrix = Matrix.CreatePerspectiveFieldOfView( MathHelper.ToRadians(45.0f),
                                                                    aspectRatio, 
                                                                    nearClip, 
                                                                    farClip);
        }

        public void Update(Ship ship)
        {
            UpdateViewMatrix(ship);
        }

        private void UpdateViewMatrix(Ship ship)
        {
            switch (currentCameraMode)
            {
                case CameraMode.interior:
                    cameraRotation = ship.Rotation;
                    position = new Vector3(0.0f, 10.0f, -25.0f);
                    position = Vector3.Transform(position, Matrix.CreateFromQuaternion(cameraRotation));
                    position += ship.Position;
                    camUp = Vector3.Transform(Vector3.Up, Matrix.CreateFromQuaternion(cameraRotation));
                    viewMatrix = Matrix.CreateLookAt(position, position + Vector3.Transform(Vector3.Forward,ship.Rotation)*2.0f, camUp);
                    break;
                case CameraMode.chase:
                    // Each update turns 10% of the remaining angle, so the lag depends on the
                    // update rate: after 10 updates about 65% of a sudden turn is covered (1 -
                    // 0.9^10).
                    cameraRotation = Quaternion.Slerp(cameraRotation, ship.Rotation, 0.1f);
                    // XNA's forward is -Z, so +125 on Z puts the camera behind the ship and 7.5
                    // puts it above.
                    position = new Vector3(0.0f, 7.5f, 125.0f);
                    position = Vector3.Transform(position, Matrix.CreateFromQuaternion(cameraRotation));
                    position += ship.Position;
                    shipPos = ship.Position;
                    camUp = Vector3.Transform(Vector3.Up, Matrix.CreateFromQuaternion(cameraRotation));
                    viewMatrix = Matrix.CreateLookAt(position, ship.Position, camUp);
                    break;
            }
        }

    }
}
