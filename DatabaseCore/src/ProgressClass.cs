/*
 * Holds progress state as settable properties; the constructor starts message empty and counts and
 * percent at zero, leaving type null.
 */
namespace DatabaseCore
{
    public class ProgressClass
    {
        public ProgressClass()
        {
            message = string.Empty;
            cnt = 0;
            tot = 0;
            percent = 0f;
        }

        public string type { get; set; }

        public string message { get; set; }

        public float percent { get; set; }

        public int cnt { get; set; }
        public int tot { get; set; }
    }
}
