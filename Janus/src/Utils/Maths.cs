/*
 * Static helpers for linear rescaling between ranges and for Celsius–Fahrenheit conversion.
 */
namespace Janus.Utils {
	public class Maths {
		public static float Scale(float raw, float rawMin, float rawMax, float scaledMin, float scaledMax) {
			float rawRange = rawMax - rawMin;
			float scaledRange = scaledMax - scaledMin;
			// Scale(5, 0, 10, 100, 200) = 5 × (100 / 10) + 100 = 150.
			float scaled = (((raw - rawMin) * (scaledRange / rawRange)) + scaledMin);
			return scaled;
		}

		/* ************* convert between °C and °F ************ */
		public static double CelsiusToFahrenheit(int c) {
			double f = (c * 9.0 / 5) + 32;
			return f;
		}

		public static double FahrenheitToCelsius(int f) {
			double c = (5.0 / 9.0) * (f - 32);
			return c;
		}
	}
}
