namespace ValbeLor.Sessions;

/// <summary>Reads the facts of an executable image, once per tick.</summary>
public interface IImageFacts
{
    /// <summary>
    /// Call BeginTick at the start of each tick. Reads made after it belong to that tick.
    /// </summary>
    void BeginTick();
    ImageFacts Read(string path);
}
