using System;

namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Класс создаётся при старте плагина и регистрируется в iikoFront по реализуемым интерфейсам.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}
