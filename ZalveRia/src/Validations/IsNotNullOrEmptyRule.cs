/*
 * Fails on null and on any value whose ToString is empty; whitespace passes.
 */
namespace ZalveRia.Validations
{
    public class IsNotNullOrEmptyRule<T> : IValidationRule<T>
    {
        public string ValidationMessage { get; set; }

        public bool Check(T value)
        {
            return !string.IsNullOrEmpty(value?.ToString());
        }
    }
}
