/*
 * Base interface that every action contract here extends, carrying a settable culture.
 */
using System.Globalization;

namespace ALDENO.Actions.Abstractions;

public interface IAldenoAction
{
    CultureInfo CurrentCultureInfo { get; set; }
}
