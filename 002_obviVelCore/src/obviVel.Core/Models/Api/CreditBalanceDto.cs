/*
 * Holds a credit balance as one decimal value for API transfer.
 */
namespace obviVel.Core.Models.Api;

public class CreditBalanceDto
{
    public decimal Balance { get; set; }
}
