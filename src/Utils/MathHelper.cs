using System;
using System.Collections.Generic;

namespace Utils
{
    /// <summary>
    /// Polynomial roots for the closest-point searches; no engine calls, so worker threads use it too.
    /// </summary>
    public static class MathHelper
    {
        private const double Epsilon = 1e-9;

        /// <summary>
        /// Clears the list, then adds the real roots of a*t^3 + b*t^2 + c*t + d = 0 in increasing
        /// order. With a close to zero the equation is solved as a quadratic, then as a linear one.
        /// </summary>
        public static void SolveThirdDegreeEquation(float a, float b, float c, float d, ref List<float> solutions)
        {
            solutions.Clear();
            double scale = Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), Math.Max(Math.Abs(c), Math.Abs(d)));
            if (scale < Epsilon)
                return;

            if (Math.Abs(a) < Epsilon * scale)
            {
                SolveSecondDegreeEquation(b, c, d, solutions);
                return;
            }

            // Depressed cubic x^3 + p*x + q = 0 with t = x - b / 3a.
            double r = b / (double)a;
            double s = c / (double)a;
            double o = d / (double)a;
            double p = s - r * r / 3.0;
            double q = 2.0 * r * r * r / 27.0 - r * s / 3.0 + o;
            double shift = -r / 3.0;
            double discriminant = q * q / 4.0 + p * p * p / 27.0;

            if (discriminant > Epsilon)
            {
                double sqrtDiscriminant = Math.Sqrt(discriminant);
                solutions.Add((float)(Math.Cbrt(-q / 2.0 + sqrtDiscriminant) + Math.Cbrt(-q / 2.0 - sqrtDiscriminant) + shift));
            }
            else if (discriminant < -Epsilon)
            {
                // Three real roots, by the trigonometric method.
                double radius = 2.0 * Math.Sqrt(-p / 3.0);
                double angle = Math.Acos(Math.Max(-1.0, Math.Min(1.0, 3.0 * q / (p * radius)))) / 3.0;
                for (int k = 2; k >= 0; --k)
                    solutions.Add((float)(radius * Math.Cos(angle - 2.0 * Math.PI * k / 3.0) + shift));
                solutions.Sort();
            }
            else
            {
                // A double root, or a triple one when p is zero.
                double u = Math.Cbrt(-q / 2.0);
                solutions.Add((float)(Math.Min(2.0 * u, -u) + shift));
                if (Math.Abs(u) > Epsilon)
                    solutions.Add((float)(Math.Max(2.0 * u, -u) + shift));
            }
        }

        private static void SolveSecondDegreeEquation(double a, double b, double c, List<float> solutions)
        {
            double scale = Math.Max(Math.Abs(a), Math.Max(Math.Abs(b), Math.Abs(c)));
            if (Math.Abs(a) < Epsilon * scale)
            {
                if (Math.Abs(b) >= Epsilon * scale)
                    solutions.Add((float)(-c / b));
                return;
            }
            double discriminant = b * b - 4.0 * a * c;
            if (discriminant < 0.0)
                return;
            double sqrtDiscriminant = Math.Sqrt(discriminant);
            double t0 = (-b - sqrtDiscriminant) / (2.0 * a);
            double t1 = (-b + sqrtDiscriminant) / (2.0 * a);
            solutions.Add((float)Math.Min(t0, t1));
            if (discriminant > 0.0)
                solutions.Add((float)Math.Max(t0, t1));
        }
    }
}
