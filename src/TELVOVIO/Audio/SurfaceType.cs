namespace TELVOVIO.Audio
{
    /// <summary>
    /// What a foot lands on, for footstep sets. Also parsed by name (material,
    /// terrain layer, demo buttons), so the names are the contract.
    /// </summary>
    public enum SurfaceType
    {
        Default,
        Grass,
        Mud,
        Asphalt,
        Metal,
        Wood,
        Candy,
        Water,
        Sand,
        Stone,
    }
}
