namespace CoreAffinity;

public sealed partial class AffinityPlanner
{
    private readonly partial record struct ValidationResult
    {
        /// <summary>
        /// A failed result carries the error and no detail.
        /// </summary>
        public static ValidationResult Create(string error)
        {
            return new ValidationResult(false, error, string.Empty);
        }

        public bool GetIsValid() => IsValid;

        public string GetDetail() => Detail;
    }
}
