// Pending (H5): IStepper (owner H1), the member ThreadEngine's ThrottledAction implements and CommandHost calls.
public interface IStepper
{
	void Step(bool force = false);
}
