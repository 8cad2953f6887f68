/*
 * Declares the advice areas, campaign and battle, and delegates that read bool, float or string
 * parameters from an AdviceEnvironment or act on one.
 */
namespace Armada2526.HelpAndAdvice
{
    public enum AdviceArea
    {
        Campaign,
        Battle
    }

    delegate bool BoolParamaterDelegate(AdviceEnvironment env);
    delegate float FloatParamaterDelegate(AdviceEnvironment env);
    delegate void MakeItSoDelegate(AdviceEnvironment env);
    delegate string StringParamaterDelegate(AdviceEnvironment env);
}
