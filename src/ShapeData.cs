/*
 * Holds one shape's saved state as a JSON data contract, filled by GraphData.Construct from an
 * on-screen shape.
 */
using Microsoft.Maui;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Tangram;

[DataContract] public class ShapeData
{
    [DataMember] public ShapeType Type;
    [DataMember] public double Multiplier;
    [DataMember] public string ColorRgbaHex;
    [DataMember] public double X, Y;
    [DataMember] public double Rotation;
    [DataMember] public double RotationX;
}
