// Stand-in for UnityEngine.Material (the engine can't be had here): a bag of the properties set on it,
// with the texture offset and colour; art is a blank placeholder and nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public Material(Material source)
        {
            name = source.name;
            m_properties = new Dictionary<string, object>(source.m_properties);
        }

        // A material made by the host declares the properties its shader would have.
        public Material(string name, params string[] properties)
        {
            this.name = name;
            foreach (string property in properties)
                m_properties[property] = 0.0f;
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { object value; return m_properties.TryGetValue("_MainTex_ST", out value) ? (Vector2)value : Vector2.zero; }
            set { m_properties["_MainTex_ST"] = value; }
        }

        public Vector2 mainTextureScale
        {
            get { object value; return m_properties.TryGetValue("_MainTex_Scale", out value) ? (Vector2)value : Vector2.one; }
            set { m_properties["_MainTex_Scale"] = value; }
        }

        // Nothing is drawn: the pass is always there.
        public bool SetPass(int pass)
        {
            return true;
        }

        public bool HasProperty(string propertyName)
        {
            return m_properties.ContainsKey(propertyName);
        }

        public void SetFloat(string propertyName, float value)
        {
            m_properties[propertyName] = value;
        }

        public float GetFloat(string propertyName)
        {
            object value;
            return m_properties.TryGetValue(propertyName, out value) && value is float ? (float)value : 0.0f;
        }

        public void SetColor(string propertyName, Color value)
        {
            m_properties[propertyName] = value;
        }

        public Color GetColor(string propertyName)
        {
            object value;
            return m_properties.TryGetValue(propertyName, out value) && value is Color ? (Color)value : Color.white;
        }
    }
}
