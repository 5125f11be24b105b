/*
 * Holds a user's id, names and username; JsonIgnore keeps Password out of System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace O365Service.Entities
{
    public class User
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Username { get; set; }

        [JsonIgnore]
        public string Password { get; set; }
    }
}
