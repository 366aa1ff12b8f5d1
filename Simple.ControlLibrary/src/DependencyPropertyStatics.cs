using System;
using System.Windows;

namespace Simple.ControlLibrary
{
    /// <summary>
    /// Shorthand for registering a control's dependency properties.
    /// </summary>
    public static class DependencyPropertyStatics
    {
        /// <summary>Registers property <paramref name="name"/> of type <typeparamref name="T"/> on <paramref name="owner"/>, defaulting to default(T).</summary>
        public static DependencyProperty Register<T>(string name, Type owner)
        {
            return DependencyProperty.Register(name, typeof(T), owner, new PropertyMetadata(default(T)));
        }
    }
}
