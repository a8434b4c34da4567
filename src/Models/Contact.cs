/*
 * Holds a contact's name, phone and email, and builds a display name from whichever name parts are
 * present.
 */
namespace EvveVex.Models;

public class Contact
{
    public long Id { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    
    public string DisplayName
    {
        get
        {
            // Empty strings count as missing: first "Ann" with last "" gives "Ann", and both null
            // or empty give "Unknown".
            if (!string.IsNullOrEmpty(FirstName) && !string.IsNullOrEmpty(LastName))
                return $"{FirstName} {LastName}";
            if (!string.IsNullOrEmpty(FirstName))
                return FirstName;
            if (!string.IsNullOrEmpty(LastName))
                return LastName;
            return "Unknown";
        }
    }
    
    public Contact(long id, string? firstName, string? lastName, string? phoneNumber, string? email)
    {
        Id = id;
        FirstName = firstName;
        LastName = lastName;
        PhoneNumber = phoneNumber;
        Email = email;
    }
}
