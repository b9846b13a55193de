namespace Sellevan.Selvilin.Health
{
    /// <summary>
    /// A driver that can say whether it is doing its job; served on the "health" route.
    /// </summary>
    public interface IHealthSource
    {
        HealthReport GetHealth();
    }
}
