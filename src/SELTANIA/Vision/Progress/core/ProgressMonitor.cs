/*
 * Turns the progress of a fixed number of sub-processes into one 0–100 percentage for an optional
 * listener. For each sub-process, callers run startSubProcess, then any number of reportProgress
 * calls, then endSubProcess. Each finished sub-process adds an equal share, and reports in between
 * are sent at most once every two seconds.
 */
using System;

namespace SELTANIA.Vision.Progress.core
{
    public class ProgressMonitor
    {
        private IProgressListener listener;
        private DateTime lastReport;
        private int numberOfSteps = 0;
        private double percentStep = 0;
        private double currentPercent = 0; //current progress percetage
        private int currentStep = 0;
        private int numberofStepsSubprocess = 0;
        
        public ProgressMonitor(IProgressListener l, double steps)
        {
            listener = l;
            this.percentStep = 100.0 / steps;
            this.numberOfSteps = (int)steps;
            this.currentStep = 0;
            this.currentPercent = 0;
        }

        public void startSubProcess(int steps)
        {
            currentStep++;
            numberofStepsSubprocess = steps;            
            if(listener!=null)
             listener.onProgress(currentPercent, "");
            lastReport = DateTime.Now;
        }

        public void reportProgress(double step)
        {
            // With 4 sub-processes (25 each), step 5 of 10 in the second gives 50, then 12.5, plus
            // 25 = 37.5.
            double p = step / numberofStepsSubprocess * 100.0;
            p = p * percentStep / 100.0;
            p += currentPercent;
            if (listener != null && DateTime.Now.Subtract(lastReport).TotalSeconds > 2)
            {
                listener.onProgress(p, "");
                lastReport = DateTime.Now;
            }
        }

        public void endSubProcess()
        {
            currentPercent += this.percentStep;
            // Snaps to exactly 100 after the last sub-process, so rounding in 100/steps cannot
            // leave it short.
            if (this.currentStep == this.numberOfSteps)
                this.currentPercent = 100;
            if (listener != null)
                listener.onProgress(currentPercent, "");
            lastReport = DateTime.Now;
        }
    }
}
