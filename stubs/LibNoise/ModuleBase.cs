// Stand-in for LibNoise's ModuleBase (the LibNoise library isn't used here): the base of the noise modules.
namespace LibNoise
{
    /// <summary>
    /// A noise module: gives a value for any point of space.
    /// </summary>
    public abstract class ModuleBase
    {
        /// <summary>
        /// The module's value at (x, y, z).
        /// </summary>
        public abstract double GetValue(double x, double y, double z);
    }
}

// NoiseProvider.cs names this namespace; nothing in it is used.
namespace LibNoise.Models
{
}
