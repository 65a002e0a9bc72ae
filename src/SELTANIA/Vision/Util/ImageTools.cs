using System;

namespace SELTANIA.Vision.Util
{
    public class ImageTools
    {
        /** Dark pixels become RImage.FOREGROUND, light ones RImage.BACKGROUND. */
        public static RImage toBackWhite(RImage image)
        {
            // The threshold is 128 on the grey value: grey 127 becomes foreground and 128 becomes
            // background.
            RImage bw = new RImage(image.getWidth(), image.getHeight());
            // RImage leaves its last row and column unread: they stay BACKGROUND
            for (int row = 0; row < image.getHeight() - 1; row++)
                for (int col = 0; col < image.getWidth() - 1; col++)
                    bw.setPixel(row, col, image.getGreyPixel(row, col) < 128 ? RImage.FOREGROUND : RImage.BACKGROUND);
            return bw;
        }
    }
}
