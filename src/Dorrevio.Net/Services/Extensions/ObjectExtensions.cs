using System.Linq;

namespace Dorrevio.Net.Services.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Copies the values of source's properties onto target's properties of the same name and a type that takes them.
        /// </summary>
        public static T CopyTo<T>(this object source, T target)
        {
            if (source != null)
            {
                foreach (var to in target.GetType().GetProperties().Where(p => p.CanWrite))
                {
                    var from = source.GetType().GetProperty(to.Name);
                    if (from != null && to.PropertyType.IsAssignableFrom(from.PropertyType))
                    {
                        to.SetValue(target, from.GetValue(source));
                    }
                }
            }
            return target;
        }

        public static T Copy<T>(this object source) where T : new()
        {
            return source == null ? default : source.CopyTo(new T());
        }
    }
}
