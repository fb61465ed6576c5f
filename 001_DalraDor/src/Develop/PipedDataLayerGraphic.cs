/*
 * Declares an empty subclass of PipedData.
 */
using DalraDor.GraphicObject;

namespace DalraDor.Develop
{
    public class PipedDataLayerGraphic : PipedData
    {
    }
}
