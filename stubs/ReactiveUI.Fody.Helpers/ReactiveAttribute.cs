// Stand-in for ReactiveUI.Fody.Helpers (not served here): the attribute that the weaver in stubs/ReactiveUI.Fody reads.
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>
    /// The auto-property's setter raises the change notification once woven.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
