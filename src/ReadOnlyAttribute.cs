public class ReadOnlyAttribute : UnityEngine.PropertyAttribute { }
