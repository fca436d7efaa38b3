/*
 * Holds a list of Kamer rooms; Kamers is null until set.
 */
namespace SelviNo.Data
{
    public class Rooms
    {
        public List<Kamer> Kamers { get; set; }
    }
}
