/*
 * Minimal user record: a numeric id paired with a display name.
 */
namespace ZalveRia.Models.Animal
{
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
