/*
 * Three-state result of a check: not yet run, passed, or failed.
 */
namespace GeocodeAddin.View
{
    public enum CheckEvaluated
    {
        NotEvaluated,
        Passed,
        Failed
    }
}
