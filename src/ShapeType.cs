/*
 * Lists the shape kinds, numbered from zero in declaration order, ending with seven Classic_
 * members numbered 1 to 7.
 */
namespace Tangram
{
    public enum ShapeType
    {
        Circle=0,
        LeftHalfCircle,         //左半弧
        RightHalfCircle,        //右半弧
        Triangle,
        CompositeTriangle,      //复合三角形,方块
        Trapezoid,
        CompositeCircle,        //复合圆
        Classic_Triangle1,
        Classic_Parallelogram2,
        Classic_Triangle3,
        Classic_Triangle4,
        Classic_Square5,
        Classic_Triangle6,
        Classic_Triangle7 
    }
}
