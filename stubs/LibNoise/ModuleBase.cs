namespace LibNoise { public abstract class ModuleBase { public abstract double GetValue(double x, double y, double z); } } namespace LibNoise.Generator { } namespace LibNoise.Models { }
