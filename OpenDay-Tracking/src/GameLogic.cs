/*
 * Keeps a collision count and a current-collision flag, with Start and Reset both returning them
 * to zero and false. Update clears the flag whether or not a ball position is given, and the count
 * is only ever set to zero here.
 */
using OpenCvSharp;

namespace OpenDay_Tracking
{
    public class GameLogic
    {
        public int Collisions { get; private set; } = 0;
        public bool IsColliding { get; private set; } = false;

        public void Start()
        {
            Collisions = 0;
            IsColliding = false;
        }

        public void Update(Point3d? ballPos)
        {
            if (ballPos == null) { IsColliding = false; return; }
            IsColliding = false;
        }

        public void Reset()
        {
            Collisions = 0;
            IsColliding = false;
        }
    }
}
