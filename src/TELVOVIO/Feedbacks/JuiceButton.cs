/*
 * Pairs a label with a parameterless method, so a caller can show a button that invokes
 * TargetMethod.
 */
namespace TELVOVIO.Feedbacks
{
    [System.Serializable]
    public class JuiceButton
    {
        public string ButtonText;
        public delegate void ButtonMethod();
        public ButtonMethod TargetMethod;

        public JuiceButton(string buttonText, ButtonMethod method)
        {
            ButtonText = buttonText;
            TargetMethod = method;
        }
    }
}
