using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using RPFView.App.Viewers.Studio;

namespace RPFView.App.Viewers.Weapons;

/// <summary>One selectable weapon: its name, the pack it streams from, and how it groups in the list.</summary>
internal sealed class WeaponListItem
{
	public WeaponListItem(WeaponEntry weapon)
	{
		Weapon = weapon;

		// Gives "1 component" or "3 components"; with none, the part is left off.
		int components = weapon.Parts.Count();
		Detail = $"{weapon.ModelName} · {weapon.PackLabel}" + (components > 0
			? $" · {components} component{(components == 1 ? "" : "s")}"
			: "");

		const char separator = ' ';
		List<string> terms = [weapon.Name, weapon.ModelName, weapon.PackLabel, weapon.GroupTitle];
		terms.AddRange(weapon.Parts.Select(p => p.Name));
		// Joining with spaces lets one search match the weapon, model, pack, group or any part
		// name.
		SearchText = string.Join(separator, terms);
	}

	public WeaponEntry Weapon { get; }
	public string Title => Weapon.Name;
	public string Detail { get; }
	public string Group => Weapon.GroupTitle;
	public string SearchText { get; }
}

/// <summary>A combo entry: the part it picks (null for "None") and the text listed for it.</summary>
internal sealed record WeaponPartOption(WeaponPart? Part, string Label);

/// <summary>
/// One component slot in the Look tab. Every slot always has a "None" row.
/// </summary>
internal sealed class WeaponSlotChoice : INotifyPropertyChanged
{
	private WeaponPartOption _selected;

	public WeaponSlotChoice(WeaponSlot slot, WeaponPart? selected, Action<WeaponSlotChoice> changed)
	{
		Slot = slot;
		Changed = changed;

		// "None" is always first, and Find falls back to it for a null part or one not in this
		// slot.
		List<WeaponPartOption> options = [new WeaponPartOption(null, "None")];
		options.AddRange(slot.Parts.Select(p => new WeaponPartOption(p,
			ReferenceEquals(p, slot.Default) ? p.Name + " (default)" : p.Name)));
		Options = options;

		_selected = Find(selected);
	}

	public WeaponSlot Slot { get; }
	private Action<WeaponSlotChoice> Changed { get; }

	public IReadOnlyList<WeaponPartOption> Options { get; }

	public string Title => Slot.Title;
	public string Detail => Slot.Bone;
	public string ToolTip => "Components that go on the weapon's " + Slot.Bone + " bone";

	public WeaponPartOption Selected
	{
		get => _selected;
		set
		{
			// Null is ignored and the slot keeps its selection. Reselecting the same entry does
			// not run Changed again.
			if (value is null || ReferenceEquals(_selected, value))
				return;
			_selected = value;
			OnPropertyChanged();
			Changed(this);
		}
	}

	/// <summary>Shows a part without running the combo's own change handler.</summary>
	public void Show(WeaponPart? part)
	{
		// Unlike the setter, this never calls Changed, so updating the combo from code does not
		// loop back into a rebuild.
		WeaponPartOption option = Find(part);
		if (ReferenceEquals(option, _selected))
			return;
		_selected = option;
		OnPropertyChanged(nameof(Selected));
	}

	private WeaponPartOption Find(WeaponPart? part) =>
		Options.FirstOrDefault(o => ReferenceEquals(o.Part, part)) ?? Options[0];

	public event PropertyChangedEventHandler? PropertyChanged;
	private void OnPropertyChanged([CallerMemberName] string? name = null)
		=> PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
