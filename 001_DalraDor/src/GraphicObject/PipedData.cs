namespace DalraDor.GraphicObject
{
    /// <summary>The base of the game's piped graphic data; the layer graphic adds nothing to it.</summary>
    public class PipedData
    {
    }
}
