/*
 * Defines the rotation modes: sequential, random row, and fully random.
 */
namespace ArmorGallery
{
    public enum RotationMode
    {
        Sequential,
        RandomRow,
        Chaos,
    }
}
