namespace LanriVia.Common.Models
{
    /// <summary>
    /// Element of the evaluation method and class catalogues: the data of EvalMethodType.
    /// </summary>
    public class EvaluationMethodTypes : EvalMethodType
    {
    }
}
