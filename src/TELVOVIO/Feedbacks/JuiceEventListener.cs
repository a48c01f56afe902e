namespace TELVOVIO.Feedbacks
{
    /// <summary>Receives the juice events of one type it listens to through JuiceEventManager.</summary>
    public interface JuiceEventListener<T>
    {
        void OnJuiceEvent(T eventType);
    }
}
