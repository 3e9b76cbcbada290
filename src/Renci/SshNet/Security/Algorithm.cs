namespace Renci.SshNet.Security
{
    /// <summary>
    /// Provides an abstract base class for all algorithms.
    /// </summary>
    public abstract class Algorithm
    {
        /// <summary>
        /// Gets the name of the algorithm.
        /// </summary>
        /// <value>
        /// The name of the algorithm.
        /// </value>
        public abstract string Name { get; }
    }
}
