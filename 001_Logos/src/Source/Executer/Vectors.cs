using System;

namespace Logos
{
	/// <summary>position or direction of a turtle, fields are set one by one</summary>
	public struct Vector3
	{
		public double X, Y, Z;
		public Vector3(double x, double y)
		{X = x; Y = y; Z = 0;}
		public Vector3(double x, double y, double z)
		{X = x; Y = y; Z = z;}
		public Vector3(WVector3 v)
		{X = v.X; Y = v.Y; Z = v.Z;}
	}

	/// <summary>point in the plane</summary>
	public struct Vector2
	{
		public double X, Y;
		public Vector2(double x, double y)
		{X = x; Y = y;}
	}
}
