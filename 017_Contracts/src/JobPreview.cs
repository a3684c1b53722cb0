/*
 * Holds a job's preview content as a single string.
 */
namespace Contracts
{
	public class JobPreview
	{
		public readonly string PreviewData;

		public JobPreview(string previewData)
		{
			PreviewData = previewData;
		}
	}
}
