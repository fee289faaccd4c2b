// Stand-in for DevExpress.Mvvm.Native (DevExpress MVVM framework, not available): the MayBe helper.
namespace DevExpress.Mvvm.Native;

public static class MayBe
{
	public static TR Return<TI, TR>(this TI input, Func<TI, TR> evaluator, Func<TR> fallback) => input is null ? fallback() : evaluator(input);
}
