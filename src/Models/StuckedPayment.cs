/*
 * Holds the order, terminal and session token identifying one payment.
 */
using System;

namespace YooKassa.Sdk.Models;

public class StuckedPayment
{
    public Guid OrderId { get; set; }
    public Guid TerminalId { get; set; }
    public string SessionToken { get; set; }
}
