/*
 * Runs a line-driven console over one AuraHue until standard input ends. Each line is split on
 * spaces, and the first word picks a public instance method declared on AuraHue by reflection. The
 * remaining words are converted to that method's parameter types, and the method is invoked. The
 * result is printed. An unknown name or unfitting arguments print an error line, and the loop
 * moves on to the next line.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using AuraHueInterface;

namespace AuraHueExample
{
    /// <summary>
    /// Does the host's part: one AuraHue, and each line read is a public method's name and its
    /// arguments, separated by spaces, e.g. "SetHueRGB 255 0 0".
    /// </summary>
    class Program
    {
        static void Main()
        {
            var hue = new AuraHue();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                // Matching is case-sensitive, and DeclaredOnly leaves out inherited methods such
                // as ToString or GetHashCode.
                MethodInfo method = typeof(AuraHue).GetMethod(words[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (method == null)
                {
                    Console.WriteLine("error: AuraHue has no public method " + words[0]);
                    continue;
                }
                ParameterInfo[] parameters = method.GetParameters();
                object result;
                try
                {
                    // Extra words are refused here because the Select below reads only as many
                    // words as there are parameters and would drop the rest unnoticed.
                    if (words.Length - 1 > parameters.Length)
                        throw new ArgumentException();
                    // Parameter p takes word p.Position + 1, converted with Convert.ChangeType.
                    // For "SetHueRGB 255 0 0", the three parameters get 255, 0 and 0. A missing
                    // word falls back to the parameter's default value, or throws when it has
                    // none. A word such as "x" for a number gives FormatException.
                    object[] arguments = parameters.Select(p => p.Position + 1 < words.Length
                        ? Convert.ChangeType(words[p.Position + 1], p.ParameterType)
                        : p.HasDefaultValue ? p.DefaultValue : throw new ArgumentException()).ToArray();
                    result = method.Invoke(hue, arguments);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException)
                {
                    Console.WriteLine("error: arguments don't fit " + method.Name + "(" + string.Join(", ", parameters.Select(p => p.ParameterType.Name + " " + p.Name)) + ")");
                    continue;
                }
                // A string is itself an IEnumerable of chars, so it is excluded and printed whole.
                // Other sequences print one item per line.
                if (result is IEnumerable && !(result is string))
                {
                    foreach (var item in (IEnumerable)result)
                        Console.WriteLine(item);
                }
                else if (method.ReturnType != typeof(void))
                {
                    Console.WriteLine(result);
                }
            }
        }
    }
}
