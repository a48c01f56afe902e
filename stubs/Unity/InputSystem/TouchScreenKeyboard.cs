// Stand-in for UnityEngine.TouchScreenKeyboard: an on-screen keyboard holding its text and status; only a
// mobile player supports one.
namespace UnityEngine
{
    public partial class TouchScreenKeyboard
    {
        public enum Status { Visible, Done }

        public static bool isSupported => Application.isMobilePlatform;

        public string text { get; set; }
        public Status status { get; set; } = Status.Visible;
    }
}
