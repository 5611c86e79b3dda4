namespace LivingDouble
{
    /// <summary>
    /// What the mimic is doing. The 16 states fit in 4 bits, since the state travels as
    /// state + 16 * posture; Idle, Wander and Lead are other names for calm or roaming states.
    /// </summary>
    internal enum Activity
    {
        Observe = 0,
        Explore,
        Look,
        Inspect,
        Carry,
        Accompany,
        Trail,
        Peek,
        Isolate,
        Stalk,
        Lure,
        Gather,
        Hide,
        Reveal,
        Hunt,
        Retreat,
        Idle = Observe,
        Wander = Explore,
        Lead = Explore
    }
}
