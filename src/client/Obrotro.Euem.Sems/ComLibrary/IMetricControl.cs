namespace Obrotro.Euem.Sems.ComLibrary
{
    /// <summary>
    /// Controls a metric.
    /// </summary>
    public interface IMetricControl
    {
    }

    /// <summary>
    /// Carries the control data of a metric.
    /// </summary>
    public interface ISemsMetricControlData<TIn, TOut>
    {
    }
}
