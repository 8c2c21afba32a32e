/*
 * Describes one blocked-content category by a trimmed name, an optional trimmed source reference
 * and an on/off flag, all checked in the constructor. Instances never change; WithEnabled and
 * WithSource return new instances that go through the same checks.
 */
using System;

namespace WebBlocker.Shared
{
    /// <summary>Represents one blocked-content category.</summary>
    public sealed class CategoryConfig
    {
        public CategoryConfig(string name, string sourceName, bool isEnabled)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("A category name is required.", "name");
            }

            // The 64-character limit applies after trimming, so surrounding whitespace does not
            // count toward it.
            string trimmedName = name.Trim();
            if (trimmedName.Length > 64)
            {
                throw new ArgumentException("A category name cannot exceed 64 characters.", "name");
            }
            foreach (char character in trimmedName)
            {
                if (char.IsControl(character))
                {
                    throw new ArgumentException("A category name cannot contain control characters.", "name");
                }
            }
            // A null source stays null, and a blank one is trimmed to empty and then also stored
            // as null, so "no source" always has one form.
            if (sourceName != null)
            {
                string trimmedSource = sourceName.Trim();
                if (trimmedSource.Length > 260)
                {
                    throw new ArgumentException("A category source reference cannot exceed 260 characters.", "sourceName");
                }
                foreach (char character in trimmedSource)
                {
                    if (char.IsControl(character))
                    {
                        throw new ArgumentException("A category source reference cannot contain control characters.", "sourceName");
                    }
                }
                SourceName = trimmedSource.Length == 0 ? null : trimmedSource;
            }

            Name = trimmedName;
            IsEnabled = isEnabled;
        }

        public string Name { get; private set; }

        public string SourceName { get; private set; }

        public bool IsEnabled { get; private set; }

        /// <summary>
        /// Only re-validates values that already passed these checks, so this call cannot throw.
        /// </summary>
        public CategoryConfig WithEnabled(bool isEnabled)
        {
            return new CategoryConfig(Name, SourceName, isEnabled);
        }

        /// <summary>
        /// Passing null or whitespace clears the source; an over-long value or one with control
        /// characters throws.
        /// </summary>
        public CategoryConfig WithSource(string sourceName)
        {
            return new CategoryConfig(Name, sourceName, IsEnabled);
        }
    }
}
