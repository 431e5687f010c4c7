/*
 * Delegate type for callbacks that receive one integer progress value.
 */
namespace utilities
{
    public delegate void AddDriverProgressCallback(int progress);
}
