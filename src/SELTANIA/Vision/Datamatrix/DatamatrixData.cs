/*
 * Holds one decoded value array together with an x and y position; the getters return these
 * unchanged and toString renders them as text.
 */
using System;

namespace SELTANIA.Vision.Datamatrix
{
    public class DatamatrixData
    {
	  internal int[] avalue = null;
      protected int x = 0;
      protected int y = 0;

	  public DatamatrixData(int[] v, int x, int y)
	  {
		avalue = v;
        this.x = x;
        this.y = y;
	  }

      public int[] getValue()
      {
       return avalue;
      }

      public int getX()
      {
       return x;
      }

      public int getY()
      {
       return y;
      }

	  /// <summary>
	  /// Lists the values both as numbers and cast to chars; the lowercase name does not override
	  /// Object.ToString.
	  /// </summary>
	  public string toString()
	  {
		string output = "Value (int): ";
		for (int i=0; i < avalue.GetLength(0); i++) output += " " + avalue[i];
        output += "\nValue (String): ";
		for (int i=0; i < avalue.GetLength(0); i++) output += (char)avalue[i];
		output += "\n";
		output += "X: " + x + "\n";
		output += "Y: " + y + "\n";
		return output;
	  }

    }
}
