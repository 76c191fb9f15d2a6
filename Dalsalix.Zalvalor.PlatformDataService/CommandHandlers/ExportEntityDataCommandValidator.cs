/*
 * Declares which ExportEntityDataCommand fields must be supplied before an export runs.
 */
using FluentValidation;
using Dalsalix.Zalvalor.PlatformDataService.Commands;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class ExportEntityDataCommandValidator : AbstractValidator<ExportEntityDataCommand>
    {
        public ExportEntityDataCommandValidator()
        {
            RuleFor(p => p.EntityName).NotEmpty();
            RuleFor(p => p.FilterQuery).NotEmpty();
            RuleFor(p => p.FileId).NotEmpty();
            RuleFor(p => p.DataSeparator).NotEmpty();
            // Unlike NotEmpty, this rejects only the empty string, so null and whitespace-only
            // values such as a line break pass.
            RuleFor(p => p.NewLineSeparator).NotEqual(string.Empty);
        }
    }
}
