// Stand-in for UnityEngine.Gradient with its color and alpha keys: a color ramp sampled by Evaluate (blend mode).
namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public Color Evaluate(float time)
        {
            Color c = colorKeys.Length == 0 ? Color.white : Color.Lerp(colorKeys[Seg(colorKeys.Length, i => colorKeys[i].time, time, out int k, out float f)].color, colorKeys[k].color, f);
            if (alphaKeys.Length > 0) { int j = Seg(alphaKeys.Length, i => alphaKeys[i].time, time, out k, out f); c.a = Mathf.Lerp(alphaKeys[j].alpha, alphaKeys[k].alpha, f); }
            return c;
        }

        // Finds the keys around time (keys in time order; the end values hold outside them): returns the
        // earlier key, the later key in k and the fraction between them in f.
        static int Seg(int n, System.Func<int, float> t, float time, out int k, out float f)
        {
            f = 0f;
            for (k = 0; k < n && t(k) < time; k++) { }
            if (k == 0) return 0;
            if (k == n) return k = n - 1;
            f = (time - t(k - 1)) / (t(k) - t(k - 1));
            return k - 1;
        }
    }
}
