/*
 * Callback that receives each progress update as a percentage and a message.
 */
using System;

namespace SELTANIA.Vision.Progress.core
{
    public interface IProgressListener
    {
        void onProgress(double percent, string message);
    }
}
