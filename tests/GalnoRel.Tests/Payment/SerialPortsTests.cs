/*
 * These tests check that SerialPorts.Names lists each port once, sorted case-insensitively, in the
 * same order that All gives.
 */
using GalnoRel.Payment;

namespace GalnoRel.Tests.Payment;

public sealed class SerialPortsTests
{
    [Fact]
    public void The_port_list_names_each_port_once_in_order_with_or_without_descriptions()
    {
        var names = SerialPorts.Names();

        Assert.Equal(names.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase), names);
        Assert.Equal(names, SerialPorts.All().Select(p => p.Port));
    }
}
