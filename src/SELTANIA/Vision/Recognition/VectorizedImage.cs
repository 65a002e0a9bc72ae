/*
 * Holds the objects PAVectorizer found; getObjects returns that same Vector, so changes made
 * through it show here.
 */
using System;
using SELTANIA.Vision.Util;

namespace SELTANIA.Vision.Recognition
{
    public class VectorizedImage
    {
        private Vector objects;

        public VectorizedImage(Vector objects)
        {
            this.objects = objects;
        }

        public Vector getObjects()
        {
            return objects;
        }
    }
}
