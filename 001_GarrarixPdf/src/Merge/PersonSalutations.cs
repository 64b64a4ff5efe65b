namespace Garrarix.Pdf.Merge;

/// <summary>How to open a letter body to one recipient, in their own language and formality.</summary>
/// <remarks>
/// The formality and the grammatical gender pick the words for each language.
/// </remarks>
internal static class PersonSalutations
{
	/// <summary>The opening words of the letter body.</summary>
	public static string For(Person person, string language)
	{
		bool informal = person.Form == PersonAddressForm.Informal;

		// Null when there is no given name; a name of only spaces trims to empty, so neither leads
		// to a greeting by given name.
		string given = person.GivenName?.Trim();

		// Only a feminine or masculine gender picks gendered words; anything else is treated as diverse.
		PersonGender gender = person.GenderIn(language);
		PersonGender ownGender = gender is PersonGender.Female or PersonGender.Male ? gender : PersonGender.Diverse;

		// An informal recipient with a given name is greeted by that name.
		if (informal && !string.IsNullOrEmpty(given))
			return language switch
			{
				"de" => Person.PickWord(ownGender, "Liebe ", "Lieber ", "Hallo ") + given,
				"en" => ownGender != PersonGender.Diverse ? "Dear " + given : "Hello " + given,
				"fr" => Person.PickWord(ownGender, "Chère ", "Cher ", "Bonjour ") + given,
				"es" => Person.PickWord(ownGender, "Querida ", "Querido ", "Hola, ") + given,
				_ => Person.PickWord(ownGender, "Querida ", "Querido ", "Olá, ") + given,
			};

		// An informal recipient without a given name also reaches this point; with no surname
		// either, the greeting carries no name at all.
		if (person.Surname.Length == 0)
			return language switch
			{
				"de" => informal ? "Hallo" : "Guten Tag",
				"en" => informal ? "Hi" : "Hello",
				"fr" => informal ? "Salut" : "Bonjour",
				"es" => informal ? "Hola" : "Buenos días",
				_ => informal ? "Olá" : "Bom dia",
			};

		// Reduced to at most "Prof. Dr.", so the helpers below only ever see "Prof. Dr.", "Prof.",
		// "Dr." or null.
		string title = SalutationTitle(person.Title);

		// A diverse recipient is opened without a gendered word: title, given name and
		// surname follow a neutral greeting.
		if (ownGender == PersonGender.Diverse)
		{
			string name = Person.Join(title, given, person.Surname);
			return language switch
			{
				"de" => $"Guten Tag {name}",
				"en" => $"Dear {name}",
				"fr" => $"Bonjour {name}",
				"es" => $"Buenos días, {name}",
				_ => $"Bom dia, {name}",
			};
		}

		bool female = ownGender == PersonGender.Female;
		// Only the surname follows a gendered opening, and the given name is dropped. Any language
		// other than de, en, fr or es takes the last branch.
		return language switch
		{
			"de" => (female ? "Sehr geehrte Frau " : "Sehr geehrter Herr ") + Person.Join(title, person.Surname),
			"en" => "Dear " + English(title, female) + " " + person.Surname,
			"fr" => French(title, female),
			"es" => (female ? "Estimada " : "Estimado ") + Romance(title, female, "Sra.", "Sr.", "Dra.", "Dr.") + " " + person.Surname,
			_ => (female ? "Prezada " : "Prezado ") + Romance(title, female, "Sra.", "Sr.", "Dra.", "Dr.") + " " + person.Surname,
		};
	}

	/// <summary>The title a letter opens with: only the part that is actually a title.</summary>
	/// <remarks>
	/// <c>"Prof. Dr. med. Dr. theol."</c> is far more than a salutation can carry: the whole
	/// stack belongs on the envelope, see <see cref="AddressName"/>.  In
	/// the body it becomes <c>Prof. Dr.</c>.
	/// </remarks>
	internal static string SalutationTitle(string title)
	{
		if (string.IsNullOrWhiteSpace(title))
			return null;

		bool professor = false, doctor = false;
		foreach (string word in title.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
		{
			// A word beginning with "Drs" does not count as a doctorate. Repeats count once, so
			// "Prof. Dr. med. Dr. theol." gives "Prof. Dr.".
			if (word.StartsWith("Prof", StringComparison.OrdinalIgnoreCase))
				professor = true;
			else if (word.StartsWith("Dr", StringComparison.OrdinalIgnoreCase) && !word.StartsWith("Drs", StringComparison.OrdinalIgnoreCase))
				doctor = true;
		}

		return professor && doctor ? "Prof. Dr." : professor ? "Prof." : doctor ? "Dr." : null;
	}

	/// <summary>The name block of the mailing address: the formal name, with its gender in the salutation.</summary>
	/// <remarks>
	/// A German address block always opens with the gender's own word — <c>Herrn</c> or <c>Frau</c>,
	/// also before a title.  Other languages use their word only when no title has been given.
	/// When the recipient is neither feminine nor masculine, the word is omitted.
	/// </remarks>
	public static string AddressName(Person person, string language)
	{
		string name = person.FormalName;
		PersonGender gender = person.GenderIn(language);

		// This checks the full title, not the reduced one: outside German, any title at all
		// suppresses the prefix, even one that yields no salutation title.
		if (gender is not (PersonGender.Male or PersonGender.Female)
			|| language != "de" && !string.IsNullOrWhiteSpace(person.Title))
			return name;

		bool female = gender == PersonGender.Female;
		string prefix = language switch
		{
			"de" => female ? "Frau" : "Herrn",
			"en" => female ? "Ms" : "Mr",
			"fr" => female ? "Madame" : "Monsieur",
			"es" => female ? "Sra." : "Sr.",
			_ => female ? "Sra." : "Sr.",
		};

		return Person.Join(prefix, name);
	}

	/// <summary>
	/// Professor is checked first, so "Prof. Dr." becomes "Professor" alone.
	/// </summary>
	private static string English(string title, bool female) =>
		title is null ? (female ? "Ms" : "Mr")
		: title.Contains("Prof", StringComparison.OrdinalIgnoreCase) ? "Professor"
		: title.Contains("Dr", StringComparison.OrdinalIgnoreCase) ? "Dr"
		: female ? "Ms" : "Mr";

	private static string French(string title, bool female) =>
		title?.Contains("Prof", StringComparison.OrdinalIgnoreCase) == true
			? female ? "Madame la Professeure" : "Monsieur le Professeur"
			: female ? "Madame" : "Monsieur";

	/// <summary>
	/// A professor is "Profa." or "Prof." whatever abbreviations are passed, and "Prof. Dr." never
	/// reaches the doctor words.
	/// </summary>
	private static string Romance(string title, bool female, string ms, string mr, string drF, string drM) =>
		title?.Contains("Prof", StringComparison.OrdinalIgnoreCase) == true ? female ? "Profa." : "Prof."
		: title?.Contains("Dr", StringComparison.OrdinalIgnoreCase) == true ? female ? drF : drM
		: female ? ms : mr;
}
