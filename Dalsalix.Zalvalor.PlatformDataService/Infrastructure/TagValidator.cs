/*
 * Checks one tag string against format rules, with the maximum length read from the
 * MaximumTagLength configuration key. int.Parse throws at construction if that value is missing or
 * not a number. The rules run in order and stop at the first failure.
 */
using System.Linq;
using FluentValidation;
using Microsoft.Extensions.Configuration;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class TagValidator : AbstractValidator<string>
    {
        private readonly int maximumTagLength;

        public TagValidator(IConfiguration configuration)
        {
            // This is assigned before the rules are built because the length message interpolates
            // this field once, at construction.
            this.maximumTagLength = int.Parse(configuration["MaximumTagLength"]);

              // StopOnFirstFailure keeps an empty tag from reaching the index-based space checks,
              // which would throw on an empty string.
              RuleFor(x => x).Cascade(CascadeMode.StopOnFirstFailure)
                .NotEmpty().WithMessage("Null or empty string can not be a valid tag")
                .NotNull().WithMessage("Tag should not be Null.")
                .Must(x => this.NotExceedMaxLength(x)).WithMessage($"Tag Length should not be more than {this.maximumTagLength}.")
                .Must(x => this.NotStartWithSpace(x)).WithMessage("Tag should not begin with space.")
                .Must(x => this.NotEndWithSpace(x)).WithMessage("Tag should not end with space.")
                .Must(x => this.NotContainInvalidCaharacters(x)).WithMessage("One ore more invalid character found in tag some of your tag names." +
                                                                         "Use only alphaneumaric English letters.")
                .Must(x => this.NotContainRedundantSpace(x)).WithMessage("Redundant Space is no allowed for tag");

        }

    

        /// <summary>
        /// Compares spaces with words: "big data" has 1 space and 2 words, so it passes, while "big
        /// data" has 2 spaces but 2 words, so it fails.
        /// </summary>
        private bool NotContainRedundantSpace(string tag)
        {
            var spaceCount = tag.Count(x => x.Equals(' '));
            var length = tag.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Count();

            return (spaceCount + 1 == length);
        }

        /// <summary>
        /// Allows only ASCII letters, digits, space and hyphen, so "data-set 2" passes and "tag_1"
        /// fails on the underscore.
        /// </summary>
        private bool NotContainInvalidCaharacters(string tag)
        {
            foreach (char c in tag)
            {
                if (
                    (c < 'a' || c > 'z') &&
                    (c < 'A' || c > 'Z') &&
                    (c < '0' || c > '9'))
                {
                    switch (c)
                    {
                        case ' ':
                        case '-':
                            continue;
                        default:
                            return false;
                    }
                }
            }

            return true;
        }

        private bool NotEndWithSpace(string tag)
        {
            return (tag[tag.Length - 1] != ' ');
        }

        private bool NotStartWithSpace(string tag)
        {
            return (tag[0] != ' ');
        }

        private bool NotExceedMaxLength(string tag)
        {
            return tag.Length <= this.maximumTagLength;
        }
    }
}
