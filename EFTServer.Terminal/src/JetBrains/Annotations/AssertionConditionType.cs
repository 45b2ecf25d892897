namespace JetBrains.Annotations
{
    /// <summary>
    /// Specify a check that is performed inside a conditional attribute to determine if the attribute should have an effect.
    /// </summary>
    internal enum AssertionConditionType
    {
        /// <summary>
        /// The checks that an assertion attribute can make on a value.
        /// </summary>
        IS_TRUE,

        IS_FALSE,

        IS_NULL,

        IS_NOT_NULL
    }
}
