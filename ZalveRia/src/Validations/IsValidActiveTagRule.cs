using System.Linq;

namespace ZalveRia.Validations
{
    /// <summary>
    /// An active tag is sent as an int, so it may hold 1 to 9 digits (every such number fits an
    /// int); an empty value means no new tag and passes.
    /// </summary>
    public class IsValidActiveTagRule<T> : IValidationRule<T>
    {
        private const int MaxDigits = 9;

        public string ValidationMessage { get; set; }

        public bool Check(T value)
        {
            var tag = value?.ToString();
            return string.IsNullOrEmpty(tag) || (tag.Length <= MaxDigits && tag.All(c => c >= '0' && c <= '9'));
        }
    }
}
