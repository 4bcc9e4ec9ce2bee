// A stand-in for the converter library's DirectableEncConverter, which can't be had here. It does real
// transliteration with the ICU transform of the converter's name (e.g. "Devanagari-Latin"), handing the work on to
// the ICU4N.Transliterator package.
using ICU4N.Text;

namespace SilEncConverters40
{
	/// <summary>
	/// A converter used in one direction: forward, or reverse.
	/// </summary>
	public class DirectableEncConverter
	{
		private readonly Transliterator _transliterator;

		public DirectableEncConverter(string converterName, bool directionForward)
		{
			_transliterator = Transliterator.GetInstance(converterName,
				directionForward ? TransliterationDirection.Forward : TransliterationDirection.Reverse);
		}

		public string Convert(string input)
		{
			return _transliterator.Transliterate(input);
		}
	}
}
