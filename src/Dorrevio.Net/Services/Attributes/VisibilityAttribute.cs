using System;

namespace Dorrevio.Net.Services.Attributes
{
    public enum APIScope
    {
        Public,
        Internal
    }

    /// <summary>
    /// Marks who an action is meant for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public class VisibilityAttribute : Attribute
    {
        public APIScope Scope { get; }

        public VisibilityAttribute(APIScope scope)
        {
            Scope = scope;
        }
    }
}
