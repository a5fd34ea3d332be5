/*
 * Declares IProgressContext, a one-method contract for receiving a progress value as a double.
 */
namespace MSIGeneratorWPF
{
    public interface IProgressContext
    {
        void UpdateProgress(double progress);
    }
}
