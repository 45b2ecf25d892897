/*
 * Holds a linger setting: whether it is enabled and its time in seconds.
 */
namespace ZenroNo.Wrapper
{
    public class LingerOption
    {
        public LingerOption(bool enable, int seconds)
        {
            Enabled = enable;
            LingerTime = seconds;
        }

        public bool Enabled { get; set; }
        public int LingerTime { get; set; }
    }
}
