using System;
using System.IO;
using BizTalkFlow.Model;
using BizTalkFlow.Render;

namespace BizTalkFlow.Example
{
    /// <summary>
    /// Loads the flow model through the BizTalkDTADb connection string of App.config and saves it as
    /// DGML. Arguments: the output file, then either a count and a unit (Day, Hour, Minute, Month,
    /// Second), or a service instance id, or a start date and an optional end date.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            ArtefactModel model;
            if (args.Length == 3 && Enum.TryParse(args[2], out ArtefactModel.DateInterval intervalType))
                model = ArtefactModel.Load(int.Parse(args[1]), intervalType, true, true);
            else if (Guid.TryParse(args[1], out var serviceInstanceId))
                model = ArtefactModel.Load(serviceInstanceId, true, true);
            else
                model = ArtefactModel.Load(DateTime.Parse(args[1]), args.Length > 2 ? DateTime.Parse(args[2]) : (DateTime?)null, true, true);

            var template = Path.Combine(AppContext.BaseDirectory, "Template.dgml");
            new DgmlRender().Render(template, model, true, true, true).Save(args[0]);
            Console.WriteLine($"{model.Links.Count} links, {model.Artefacts.Count} artefacts, {model.LinkInstances.Count} link instances: {args[0]}");
        }
    }
}
