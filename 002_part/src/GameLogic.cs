/*
 * Counts hits of a tracked ball with a two-state check: a hit counts when the ball enters a box in
 * X, Z and height, and no further hit counts until its X passes into a separate exit band.
 */
using OpenCvSharp;

namespace OpenDay_Tracking
{
    public class GameLogic
    {
        private const double HIT_X_MIN = 20.0;
        private const double HIT_X_MAX = 400.0;

        private const float HIT_Z_MIN = 600.0f;
        private const float HIT_Z_MAX = 700.0f;

        private const float HEIGHT = 87.0f;

        private const float EXIT_X_MIN = 400;
        private const float EXIT_X_MAX = 600;

        public int Collisions { get; private set; }
        public bool IsColliding { get; private set; } = false;

        public void Start()
        {
        }

        public void Update(Point3d? ballPos)
        {
            // Frames without a position leave the state unchanged.
            if (ballPos == null) return;

            if (!IsColliding)
            {
                // All bounds are exclusive; e.g. X 100, Y 90, Z 650 is a hit, while Z exactly 600
                // is not.
                if (ballPos.Value.X > HIT_X_MIN &&
                    ballPos.Value.X < HIT_X_MAX &&
                    (float)ballPos.Value.Z > HIT_Z_MIN &&
                    (float)ballPos.Value.Z < HIT_Z_MAX &&
                    (float)ballPos.Value.Y > HEIGHT)
                {
                    IsColliding = true;
                    Collisions++;
                }
            }
            else
            {
                // Only X is checked to re-arm; X 450 clears the flag, X 400 does not.
                if ((float)ballPos.Value.X > EXIT_X_MIN && (float)ballPos.Value.X < EXIT_X_MAX)
                {
                    IsColliding = false;
                }
            }
        }

        public void Reset()
        {
            // IsColliding is left as is, so a ball still flagged must reach the exit band before
            // the next hit counts.
            Collisions = 0;
        } 
    }
}
