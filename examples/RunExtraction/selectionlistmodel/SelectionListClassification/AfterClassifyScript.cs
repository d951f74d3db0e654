using CEScriptObjects;

// The after-classify script of the locator Selectielijstmodel: an automatically matched document's
// process title gets the process code in front of it.
public class AfterClassifyScript : SelectionListScriptBase
{
    public override void Document_AfterClassify(SCDocument document, SCSelectionListResult result)
    {
        if (result["DecisionStatus"] == "AutoMatch")
            result["ProcessTitle"] = result["ProcessCode"] + " " + result["ProcessTitle"];
    }
}
