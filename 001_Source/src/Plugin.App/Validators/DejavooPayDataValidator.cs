using FluentValidation;
using Plugin.App.Models;

namespace Plugin.App.Validators
{
    /// <summary>
    /// Проверка данных оплаты Dejavoo, пришедших с платежом, против суммы платежа.
    /// </summary>
    public sealed class DejavooPayDataValidator : AbstractValidator<DejavooPayData>
    {
        public DejavooPayDataValidator(decimal sum)
        {
            RuleFor(item => item.Amount)
                .Equal(sum)
                .WithMessage(item => $"The Dejavoo payment amount {item.Amount:F2} differs from the payment sum {sum:F2}.");
        }
    }
}
