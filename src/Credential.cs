namespace VelraDex
{
	public class Credential
	{
		// Access key id, secret key and bucket name of the backup repository.
		public string ui;
		public string getSecret;
		public string repo;
	}
}
