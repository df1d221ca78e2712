/*
 * Turns an ordered list of on-screen shapes into a GraphData of plain ShapeData records, and
 * converts that to and from JSON with DataContractJsonSerializer. Construct reads each shape's
 * type, multiplier, solid fill color, position and rotations. The two static folders give
 * ImageViewer its SVG source folder and PNG output folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Tangram;
[DataContract] public class GraphData
{
    /// <summary>
    /// ImageViewer.SavePng reads the name.svg and name.black.svg files from here.
    /// </summary>
    public static string DATA_FOLDER = Path.Combine(FileSystem.AppDataDirectory, "Tangram");
    /// <summary>
    /// ImageViewer writes its rendered PNG for display and sharing here.
    /// </summary>
    public static string TEMP_FOLDER = Path.Combine(FileSystem.CacheDirectory, "Tangram");

    /// <summary>
    /// Only DataMember fields are serialized, so the static folder paths stay out of the JSON.
    /// </summary>
    [DataMember] public List<ShapeData> shapes = new List<ShapeData>();

    public string toJson()
    {
        var serializer = new DataContractJsonSerializer(typeof(GraphData));
        MemoryStream memoryStream = new MemoryStream();
        serializer.WriteObject(memoryStream, this);

        byte[] json = new byte[memoryStream.Length];
        // Writing leaves the position at the end, so it is rewound before the bytes are read back.
        memoryStream.Position = 0;
        memoryStream.Read(json, 0, (int) memoryStream.Length);
        // The serializer writes UTF-8 by default, so the same encoding decodes it.
        return Encoding.UTF8.GetString(json);
    }

    public static GraphData fromJson(string json)
    {
        var serializer = new DataContractJsonSerializer(typeof(GraphData));
        MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        memoryStream.Position = 0;
        return (GraphData)serializer.ReadObject(memoryStream);
    }

    public static GraphData Construct(List<ShapeStruct> shapeInGraph)
    {
        var result = new GraphData();
        // ToList copies the list, so Reverse does not reorder the caller's list; input [A, B, C]
        // is stored as [C, B, A].
        List<ShapeStruct> shapesInRenderOrder = shapeInGraph.ToList();
        shapesInRenderOrder.Reverse();
        foreach (var shapeStruct in shapesInRenderOrder)
        {
            var s = new ShapeData();
            s.Type = shapeStruct.ShapeType;
            s.Multiplier = shapeStruct.multiplier;
            // Each Fill must be a SolidColorBrush: otherwise the as-cast yields null and reading
            // Color throws; the true argument keeps alpha in the hex.
            s.ColorRgbaHex = (shapeStruct.Shape.Fill as SolidColorBrush).Color.ToRgbaHex(true);
            s.X = shapeStruct.Shape.X;
            s.Y = shapeStruct.Shape.Y;
            s.Rotation = shapeStruct.Shape.Rotation;
            s.RotationX = shapeStruct.Shape.RotationX;
            result.shapes.Add(s);
        }

        return result;
    }
}
