public class uSkyPro : UnityEngine.MonoBehaviour { }
