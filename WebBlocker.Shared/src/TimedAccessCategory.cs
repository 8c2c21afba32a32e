/*
 * Names a group of timed-access rules and holds the daily limit, in minutes, that they share; its
 * name rules are the same as those of CategoryConfig.
 */
using System;

namespace WebBlocker.Shared
{
    /// <summary>Defines the daily access limit used by every domain rule in a category.</summary>
    public sealed class TimedAccessCategory
    {
        public TimedAccessCategory(string name, int timeLimitMinutes)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A timed-access category name is required.", "name");
            }

            // Trimmed before the checks, so " Games " is stored as "Games", and AccessPolicy
            // treats it as a duplicate of "games".
            string trimmedName = name.Trim();
            if (trimmedName.Length > 64)
            {
                throw new ArgumentException(
                    "A timed-access category name cannot exceed 64 characters.",
                    "name");
            }
            foreach (char character in trimmedName)
            {
                if (char.IsControl(character))
                {
                    throw new ArgumentException(
                        "A timed-access category name cannot contain control characters.",
                        "name");
                }
            }
            // 1440 is the number of minutes in a day, so a limit can range from one minute to a
            // whole day.
            if (timeLimitMinutes < 1 || timeLimitMinutes > 1440)
            {
                throw new ArgumentOutOfRangeException(
                    "timeLimitMinutes",
                    "A daily timed-access limit must be between 1 and 1440 minutes.");
            }

            Name = trimmedName;
            TimeLimitMinutes = timeLimitMinutes;
        }

        public string Name { get; private set; }

        public int TimeLimitMinutes { get; private set; }
    }
}
