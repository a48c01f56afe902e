/// <summary>A stamina pool that can be read and set (the runner's sprint and climb bar).</summary>
public interface IStamina
{
    float CurrentStamina { get; }
    void SetStamina(float currentStamina);
}
